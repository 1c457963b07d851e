using System;
using UnityEngine;

namespace BonelabCinematicCamera.Quest;

public static partial class Jni
{
    /// <summary>
    /// The throwable's own <c>toString()</c> (class name and message), read through AndroidJNI.
    /// It runs while an error is being reported, so it never throws: anything that goes wrong here
    /// gives a placeholder text instead. The caller keeps ownership of <paramref name="throwable"/>.
    /// </summary>
    public static string DescribeThrowable(nint throwable)
    {
        if (throwable == IntPtr.Zero) return "unknown Java exception";

        nint throwableClass = IntPtr.Zero;
        nint text = IntPtr.Zero;
        try
        {
            throwableClass = AndroidJNI.FindClass("java/lang/Throwable");
            nint toString = throwableClass == IntPtr.Zero ? IntPtr.Zero
                : AndroidJNI.GetMethodID(throwableClass, "toString", "()Ljava/lang/String;");
            if (toString == IntPtr.Zero)
            {
                // The failed lookup left its own error pending; it must not replace the one being
                // described.
                AndroidJNI.ExceptionClear();
                return "unreadable Java exception";
            }

            text = AndroidJNI.CallObjectMethod(throwable, toString, NoArgs);
            // toString itself can throw; that second exception is dropped for the same reason.
            nint nested = AndroidJNI.ExceptionOccurred();
            if (nested != IntPtr.Zero)
            {
                AndroidJNI.ExceptionClear();
                AndroidJNI.DeleteLocalRef(nested);
                return "unreadable Java exception";
            }

            string message = text == IntPtr.Zero ? null : AndroidJNI.GetStringUTFChars(text);
            return string.IsNullOrEmpty(message) ? "unknown Java exception" : message;
        }
        catch (Exception ex)
        {
            return "unreadable Java exception (" + ex.GetType().Name + ")";
        }
        finally
        {
            try
            {
                if (text != IntPtr.Zero) AndroidJNI.DeleteLocalRef(text);
                if (throwableClass != IntPtr.Zero) AndroidJNI.DeleteLocalRef(throwableClass);
            }
            catch { }
        }
    }
}
