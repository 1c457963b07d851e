// Stand-in for BoneLib (the game's modding library), not the real library: BoneMenu dialogs.
using System;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    /// <summary>A yes/no question waiting for the player.</summary>
    public sealed class Dialog
    {
        public Action Confirm;
        public Action Deny;
    }

    public static class Menu
    {
        /// <summary>The dialog the host has yet to answer, or null.</summary>
        public static Dialog PendingDialog { get; private set; }

        public static void DisplayDialog(string title, string message, Texture2D icon, Action confirmAction, Action denyAction)
        {
            PendingDialog = new Dialog { Confirm = confirmAction, Deny = denyAction };
            Console.WriteLine("[Dialog] " + title + ": " + message);
        }

        /// <summary>Host hook: answers the pending dialog. False when none is pending.</summary>
        public static bool AnswerDialog(bool confirm)
        {
            var dialog = PendingDialog;
            if (dialog == null) return false;
            PendingDialog = null;
            if (confirm) dialog.Confirm?.Invoke(); else dialog.Deny?.Invoke();
            return true;
        }
    }
}
