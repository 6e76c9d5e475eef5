/*
 * The colours of the plugin's chat: a line's colour for plain text, success and errors, and the
 * rich-text tags that pick out a part of a line. Plain strips those tags again for the log.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace dorraTro.Utils
{
    /// <summary>How the plugin's chat lines look.</summary>
    public sealed class ChatStyle
    {
        /// <summary>The tags that Accent, Highlight and Bold write.</summary>
        private static readonly Regex Tags = new Regex(@"</?(?:b|color(?:=#[0-9A-Fa-f]{6})?)>");

        public Color Text { get; } = new Color(1f, 1f, 1f);
        public Color Success { get; } = new Color(0.4f, 0.85f, 0.4f);
        public Color Error { get; } = new Color(1f, 0.35f, 0.35f);

        /// <summary>A number or a command that the player should notice.</summary>
        public string Accent(object value)
        {
            return "<color=#FFC845>" + Convert.ToString(value, CultureInfo.InvariantCulture) + "</color>";
        }

        /// <summary>A name: a product, a reward or a group.</summary>
        public string Highlight(string text)
        {
            return "<color=#5FC8FF>" + text + "</color>";
        }

        public static string Bold(string text)
        {
            return "<b>" + text + "</b>";
        }

        /// <summary>The text without the tags above.</summary>
        public static string Plain(string text)
        {
            return Tags.Replace(text, "");
        }
    }
}
