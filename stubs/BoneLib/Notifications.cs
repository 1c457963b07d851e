// Stand-in for BoneLib (the game's modding library), not the real library: pop-up notifications.
using System;

namespace BoneLib.Notifications
{
    public enum NotificationType
    {
        Information,
    }

    public class Notification
    {
        public string Title;
        public string Message;
        public NotificationType Type;
        public float PopupLength = 2f;
        public bool ShowTitleOnPopup;
    }

    public static class Notifier
    {
        /// <summary>There is no headset to show it on, so the notification is printed.</summary>
        public static void Send(Notification notification)
        {
            Console.WriteLine("[Notification] " + notification.Title + ": " + notification.Message);
        }
    }
}
