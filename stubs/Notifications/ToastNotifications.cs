// Stand-in for Windows toast notifications (Microsoft.Toolkit.Uwp.Notifications does not restore for
// net48, and there is no Windows notification centre here): only the members JalreTix calls. A toast is
// written as one line on standard output, each button with the arguments it would hand back; with no
// notification centre, no button is ever clicked, so OnActivated is never raised.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public class ToastNotificationActivatedEventArgsCompat : EventArgs
    {
        public string Argument { get; set; }
    }

    public delegate void OnActivated(ToastNotificationActivatedEventArgsCompat e);

    public static class ToastNotificationManagerCompat
    {
        public static event OnActivated OnActivated;

        public static ToastNotificationHistoryCompat History { get; } = new ToastNotificationHistoryCompat();

        internal static void Show(List<string> texts, List<ToastButton> buttons)
        {
            History.Shown.Add(texts);
            var line = "[toast] " + string.Join(" | ", texts);
            if (buttons.Count > 0)
            {
                line += " [" + string.Join("] [", buttons.Select(b => b.Content + ": " + b.Arguments)) + "]";
            }
            Console.WriteLine(line);
        }
    }

    public class ToastNotificationHistoryCompat
    {
        internal List<List<string>> Shown { get; } = new List<List<string>>();

        /// <summary>
        /// Clear only empties the list of shown toasts here; the toolkit removes the app's toasts
        /// from the notification centre.
        /// </summary>
        public void Clear()
        {
            Shown.Clear();
        }
    }

    /// <summary>"key=value;key=value", values escaped so that '=' and ';' survive.</summary>
    public class ToastArguments
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public static ToastArguments Parse(string text)
        {
            var args = new ToastArguments();
            foreach (var pair in (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var i = pair.IndexOf('=');
                args._values[Uri.UnescapeDataString(i < 0 ? pair : pair.Substring(0, i))] =
                    i < 0 ? null : Uri.UnescapeDataString(pair.Substring(i + 1));
            }
            return args;
        }

        public bool Contains(string key) => _values.ContainsKey(key);

        public string Get(string key) => _values[key];

        internal void Add(string key, string value) => _values[key] = value;

        public override string ToString() => string.Join(";", _values.Select(e =>
            Uri.EscapeDataString(e.Key) + (e.Value == null ? "" : "=" + Uri.EscapeDataString(e.Value))));
    }

    public class ToastButton
    {
        internal string Content { get; private set; }
        internal ToastArguments Arguments { get; } = new ToastArguments();

        public ToastButton SetContent(string content)
        {
            Content = content;
            return this;
        }

        public ToastButton AddArgument(string key, string value)
        {
            Arguments.Add(key, value);
            return this;
        }

        /// <summary>
        /// Ignored here; the toolkit makes the button activate the app in the background.
        /// </summary>
        public ToastButton SetBackgroundActivation() => this;
    }

    public class ToastContentBuilder
    {
        private readonly List<string> _texts = new List<string>();
        private readonly List<ToastButton> _buttons = new List<ToastButton>();

        public ToastContentBuilder AddText(string text)
        {
            _texts.Add(text);
            return this;
        }

        public ToastContentBuilder AddButton(ToastButton button)
        {
            _buttons.Add(button);
            return this;
        }

        public void Show()
        {
            ToastNotificationManagerCompat.Show(_texts, _buttons);
        }
    }
}
