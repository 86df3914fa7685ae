// The start, a stand-in for Android's part in running the app: the phone's screen as text. The pages under the top one
// by name (the main page's, then the modal pages), then the top page's visible elements, each with its x:Name, type and
// text or value (elements with neither are left out, their children kept), its open popups, then open alerts, the
// status bar's notifications and what other apps opened (the store, settings, a browser).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Android.App;
using BrimeRel.Views.PopupDialogs;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace BrimeRel.Start
{
    public static class Screen
    {
        public static string Describe(Phone phone)
        {
            var text = new StringBuilder();
            if (phone.Ended)
                text.AppendLine("(the app ended its process)");
            else if (AndroidHost.CurrentActivity == null)
                text.AppendLine("(the app is closed)");
            else
            {
                IReadOnlyList<Page> pages = phone.Pages;
                if (pages.Count == 0)
                    text.AppendLine("(" + AndroidHost.CurrentActivity.GetType().Name + ", no page)");
                for (int index = 0; index < pages.Count - 1; index++)
                    text.AppendLine("== " + pages[index].GetType().Name + " (under the next page) ==");
                if (pages.Count > 0)
                {
                    text.AppendLine("== " + pages[pages.Count - 1].GetType().Name + " ==");
                    foreach (Element child in ((IElementController)pages[pages.Count - 1]).LogicalChildren)
                        DescribeTree(text, child, 1);
                }
            }
            foreach (AlertArguments alert in FormsHost.Alerts)
                text.AppendLine("alert \"" + alert.Title + "\": \"" + alert.Message + "\"" + (alert.Accept != null ? " [" + alert.Accept + "]" : "") + " [" + alert.Cancel + "]");
            foreach (AndroidHost.ShownNotification notification in AndroidHost.Notifications)
                text.AppendLine("notification " + notification.Id + " (" + notification.Channel + (notification.Ongoing ? ", ongoing" : "") + "): \""
                    + notification.Title + "\" \"" + notification.Text + "\"");
            foreach (string opened in AndroidHost.OpenedElsewhere)
                text.AppendLine("opened elsewhere: " + opened);
            return text.ToString();
        }

        // The element and its descendants that are visible (a hidden element hides its children).
        public static IEnumerable<Element> VisibleTree(Element element)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                yield break;
            yield return element;
            foreach (Element child in ((IElementController)element).LogicalChildren.ToList())
            {
                foreach (Element descendant in VisibleTree(child))
                    yield return descendant;
            }
        }

        // What the element shows: a text, a value, an image's name; null if nothing.
        public static string TextOf(Element element)
        {
            switch (element)
            {
                case Label label:
                    return label.Text;
                case Button button:
                    return button.Text;
                case Entry entry:
                    return entry.Text ?? "";
                case Switch toggle:
                    return toggle.IsToggled ? "on" : "off";
                case Slider slider:
                    return slider.Value.ToString(CultureInfo.InvariantCulture);
                case Image image:
                    return ImageName(image.Source);
                case ImageButton imageButton:
                    return ImageName(imageButton.Source);
                case ActivityIndicator indicator:
                    return indicator.IsRunning ? "running" : null;
                case WebView web:
                    return (web.Source as UrlWebViewSource)?.Url;
                default:
                    return null;
            }
        }

        static void DescribeTree(StringBuilder text, Element element, int depth)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            if (element is PopupDialogView popup)
            {
                if (!popup.IsOpen)
                    return;
                text.Append(' ', depth * 2).AppendLine("popup " + Line(popup));
                depth++;
            }
            else if (element is ListView list)
            {
                text.Append(' ', depth * 2).AppendLine(Line(list) + " (" + list.TemplatedItems.Count + " items)");
                for (int index = 0; index < list.TemplatedItems.Count; index++)
                {
                    text.Append(' ', depth * 2 + 2).AppendLine("item " + index + ":");
                    DescribeTree(text, list.TemplatedItems[index], depth + 2);
                }
                return;
            }
            else if (element is VisualElement && (element.StyleId != null || !string.IsNullOrEmpty(TextOf(element))))
            {
                text.Append(' ', depth * 2).AppendLine(Line(element));
            }
            foreach (Element child in ((IElementController)element).LogicalChildren.ToList())
                DescribeTree(text, child, depth);
        }

        // "name Type "text" (password) (disabled)"
        static string Line(Element element)
        {
            var line = new StringBuilder();
            if (element.StyleId != null)
                line.Append(element.StyleId).Append(' ');
            line.Append(element.GetType().Name);
            string shown = TextOf(element);
            if (shown != null)
                line.Append(" \"").Append(shown.Replace("\r", "\\r").Replace("\n", "\\n")).Append('"');
            if (element is Entry entry && entry.IsPassword)
                line.Append(" (password)");
            if (element is VisualElement visual && !visual.IsEnabled && (element is Button || element is ImageButton || element is InputView || element is Switch))
                line.Append(" (disabled)");
            return line.ToString();
        }

        // An embedded image by its name below the app's Images folder (theme folder and file), a file by its name.
        static string ImageName(ImageSource source)
        {
            string name = source?.ToString();
            if (name == null)
                return null;
            if (name.StartsWith("Resource: ", StringComparison.Ordinal))
            {
                name = name.Substring("Resource: ".Length);
                int images = name.IndexOf(".Images.", StringComparison.Ordinal);
                return images >= 0 ? name.Substring(images + ".Images.".Length) : name;
            }
            return name.StartsWith("File: ", StringComparison.Ordinal) ? name.Substring("File: ".Length) : name;
        }
    }
}
