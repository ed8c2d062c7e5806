// Stands in for BoneLib's notifications, the game's pop-up notices: a notice sent is printed to the console.
using System;

namespace BoneLib.Notifications
{
    public enum NotificationType { Information }

    public struct NotificationText
    {
        public NotificationText(string text) { Text = text; }

        public string Text { get; }

        public static implicit operator NotificationText(string text) => new NotificationText(text);

        public override string ToString() => Text;
    }

    public class Notification
    {
        public NotificationText Title;
        public NotificationText Message;
        public NotificationType Type;
        public float PopupLength;
        public bool ShowTitleOnPopup;
    }

    public static class Notifier
    {
        /// <summary>
        /// PopupLength only shows up in the printed line; nothing keeps the notice up for that
        /// long, unlike BoneLib's popup.
        /// </summary>
        public static void Send(Notification notification)
        {
            string title = notification.ShowTitleOnPopup && !string.IsNullOrEmpty(notification.Title.Text) ? notification.Title.Text + ": " : "";
            Console.WriteLine("[Notice " + notification.Type + ", " + notification.PopupLength.ToString("0.0") + " s] " + title + notification.Message.Text);
        }
    }
}
