/*
 * Stores readme content as a Unity asset: style sheets, an icon, a title and a list of text
 * sections with links.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

public class Readme : ScriptableObject
{
    public StyleSheet commonStyle;
    public StyleSheet darkStyle;
    public StyleSheet lightStyle;
    public Texture2D icon;
    public new string title;
    public Section[] sections;
    public bool loadedLayout;

    /// <summary>
    /// Serializable lets Unity save each entry of sections inside the asset.
    /// </summary>
    [Serializable]
    public class Section
    {
        public string heading;
        public string text;
        public string linkText;
        public string url;
    }
}
