/*
 * Stores asset data as a ScriptableObject: an icon, a title, text sections with link fields, and a
 * layout flag.
 */
using System;
using UnityEngine;

public class Readme : ScriptableObject
{
    public Texture2D icon;

    public string title;

    [Serializable]
    public class Section
    {
        public string heading, text, linkText, url;
    }

    public Section[] sections;

    public bool loadedLayout;
}
