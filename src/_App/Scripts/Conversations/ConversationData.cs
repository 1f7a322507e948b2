/*
 * Pairs a preview message with either a chat partner or a project for one ConversationCellView
 * row.
 */
namespace App
{
    public class ConversationData
    {
        public Message Message;
        public User ChatPartner;
        public Project Project;
        
        public ConversationData(Message message, User chatPartner, Project project)
        {
            Message = message;
            ChatPartner = chatPartner;
            Project = project;
        }
    }
}
