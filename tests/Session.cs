using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Sandbox;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Attrition.Tests
{
    /// <summary>
    /// A fresh sandbox host with the plug-in loaded; Run plays a script and returns what it printed.
    /// </summary>
    internal sealed class Session
    {
        private readonly StringWriter output = new StringWriter();
        private int read;

        public Host Host { get; }
        public string Log => output.ToString();
        public string Panel => string.Join("\n", GUI.Drawn);

        public Session(string script = "")
        {
            Console.SetOut(output);
            Host = new Host();
            Run("wait 0.1\n" + script);
        }

        public string Run(string script)
        {
            Host.Run(script);
            string all = output.ToString(), fresh = all.Substring(read);
            read = all.Length;
            return fresh;
        }

        public int Count(string text) => Regex.Matches(Log, Regex.Escape(text)).Count;

        public bool Shows(string text) => GUI.Drawn.Any(c => c.Text == text);

        /// <summary>
        /// Clicks the control showing text on the panel row whose label starts with row.
        /// </summary>
        public void ClickIn(string row, string text, int times = 1)
        {
            for (int i = 0; i < times; i++)
                Run("click " + Point(InRow(row, c => c.Text == text), 0.5f));
        }

        /// <summary>
        /// Clicks the slider of that row at a fraction of its width.
        /// </summary>
        public void Slide(string row, float fraction) => Run("click " + Point(InRow(row, c => c.Kind == "slider"), fraction));

        private static DrawnControl InRow(string row, Func<DrawnControl, bool> match)
        {
            DrawnControl label = GUI.Drawn.First(c => c.Kind == "label" && c.Text.StartsWith(row));
            return GUI.Drawn.First(c => c.Enabled && match(c) && Math.Abs(c.Rect.y - label.Rect.y) < 10f);
        }

        private static string Point(DrawnControl control, float fraction) => string.Format(CultureInfo.InvariantCulture, "{0} {1}",
            control.Rect.x + control.Rect.width * fraction, Screen.height - control.Rect.center.y);

        /// <summary>
        /// The screen pixels of a point on the ground, for drag.
        /// </summary>
        public static string OnScreen(float x, float z)
        {
            Vector3 p = Camera.main.WorldToScreenPoint(new Vector3(x, 0f, z));
            return string.Format(CultureInfo.InvariantCulture, "{0} {1}", p.x, p.y);
        }
    }
}
