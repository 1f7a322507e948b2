/*
 * Holds one conversation list entry, either a direct chat with a partner or a project group chat
 * with the other reference left null, plus a message shown with it.
 */
namespace App
{
    public class Conversation
    {
        public User ChatPartner;
        public Message Message;
        public Project Project;
        
        public Conversation(User chatPartner, Message message)
        {
            ChatPartner = chatPartner;
            Message = message;
            Project = null;
        }
        
        public Conversation(Project project, Message message)
        {
            Project = project;
            Message = message;
            ChatPartner = null;
        }
    }
}
