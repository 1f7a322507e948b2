/*
 * Kinds of activity: tasks, scheduled calls, quote requests and document signing.
 */
namespace App
{
    public enum ActivityTypes
    {
        TASK, CALLSCHEDULED, QUOTE_REQUEST, DOCUMENT_SIGN
    }
}
