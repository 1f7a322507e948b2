using System;

namespace App
{
    // Message that the embedded signature page posts to the app through the web view.
    [Serializable]
    public class WebActionMessage
    {
        public string action;
    }
}
