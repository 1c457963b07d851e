// Stand-in for the Android Java side that Unity's AndroidJNI reaches (not a JVM): java.lang, java.io.File and the device classes (Build, activity, media scanner, MediaPlayer, policies).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace UnityEngine
{
    public static partial class JavaWorld
    {
        /// <summary>A file registered with MediaScannerConnection.scanFile.</summary>
        public readonly record struct MediaScan(string Path, string MimeType);

        static readonly Dictionary<string, string?> BuildFields = new Dictionary<string, string?>
        {
            ["MODEL"] = "Quest 3", ["DEVICE"] = "eureka", ["PRODUCT"] = "eureka",
            ["BOARD"] = "eureka",
        };
        static readonly List<MediaScan> Scans = new List<MediaScan>();

        /// <summary>Sets an android.os.Build string field (MODEL, DEVICE, PRODUCT, BOARD); null makes it null.</summary>
        public static void SetBuildField(string name, string? value) { lock (Gate) BuildFields[name] = value; }

        /// <summary>What java.io.File getUsableSpace returns for every path; null (the default) gives the real disk's free space.</summary>
        public static long? UsableSpace { get; set; }

        /// <summary>Every scanFile registration so far, oldest first.</summary>
        public static IReadOnlyList<MediaScan> MediaScans { get { lock (Gate) return Scans.ToArray(); } }

        static void DefineLang()
        {
            Define("java/lang/Object").M("toString", "()Ljava/lang/String;", (self, _) => self!.ToString());
            Define("java/lang/Class");
            Define("java/lang/String");
            Define("java/lang/Throwable");

            // Real figures of this process: the managed heap stands for the Java heap, the rest of
            // the private memory for the native heap.
            Define("java/lang/Runtime")
                .S("getRuntime", "()Ljava/lang/Runtime;", _ => JRuntime.Instance)
                .M("totalMemory", "()J", (_, _) => Math.Max(GC.GetGCMemoryInfo().TotalCommittedBytes, GC.GetTotalMemory(false)))
                .M("freeMemory", "()J", (_, _) => Math.Max(0L, GC.GetGCMemoryInfo().TotalCommittedBytes - GC.GetTotalMemory(false)))
                .M("maxMemory", "()J", (_, _) => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes);
            Define("android/os/Debug")
                .S("getNativeHeapAllocatedSize", "()J", _ =>
                {
                    using Process self = Process.GetCurrentProcess();
                    return Math.Max(0L, self.PrivateMemorySize64 - GC.GetTotalMemory(false));
                });

            // java.io.File answers free and total space of the real disk holding the path; like
            // Java, a path that does not exist gives 0.
            Define("java/io/File")
                .M("<init>", "(Ljava/lang/String;)V", (_, a) => new JFile((string)a[0]!))
                .M("getUsableSpace", "()J", (self, _) => UsableSpace ?? ((JFile)self!).Space(d => d.AvailableFreeSpace))
                .M("getTotalSpace", "()J", (self, _) => ((JFile)self!).Space(d => d.TotalSize));
        }

        static void DefineDevice()
        {
            var build = Define("android/os/Build");
            foreach (string name in new List<string>(BuildFields.Keys))
                build.SF(name, "Ljava/lang/String;", () => { lock (Gate) return BuildFields.TryGetValue(name, out string? v) ? v : null; });

            Define("android/content/Context").M("getContentResolver", "()Landroid/content/ContentResolver;", (self, _) => ((JActivity)self!).Resolver);
            Define("android/app/Activity", Classes["android/content/Context"]);
            Define("android/content/ContentResolver");
            Define("com/unity3d/player/UnityPlayer").SF("currentActivity", "Landroid/app/Activity;", () => JActivity.Instance);

            Define("android/media/MediaScannerConnection").S("scanFile",
                "(Landroid/content/Context;[Ljava/lang/String;[Ljava/lang/String;Landroid/media/MediaScannerConnection$OnScanCompletedListener;)V",
                a =>
                {
                    object?[] paths = (object?[])a[1]!;
                    object?[]? types = (object?[]?)a[2];
                    lock (Gate)
                    {
                        for (int i = 0; i < paths.Length; i++)
                            Scans.Add(new MediaScan((string)paths[i]!, types != null && i < types.Length ? (string)types[i]! : ""));
                    }
                    return null;
                });

            // MediaPlayer keeps its state only; no sound is made.
            Define("android/media/MediaPlayer")
                .M("<init>", "()V", (_, _) => new JMediaPlayer())
                .M("setDataSource", "(Ljava/lang/String;)V", (self, a) => ((JMediaPlayer)self!).Path = (string)a[0]!)
                .M("setAudioStreamType", "(I)V", (_, _) => null)
                .M("setLooping", "(Z)V", (_, _) => null)
                .M("setVolume", "(FF)V", (_, _) => null)
                .M("prepare", "()V", (self, _) => ((JMediaPlayer)self!).Prepare())
                .M("start", "()V", (self, _) => ((JMediaPlayer)self!).Move("prepared", "started", "paused"))
                .M("pause", "()V", (self, _) => ((JMediaPlayer)self!).Move("started", "paused", "paused"))
                .M("stop", "()V", (self, _) => ((JMediaPlayer)self!).Move("prepared", "stopped", "started", "paused", "stopped"))
                .M("seekTo", "(I)V", (self, a) => ((JMediaPlayer)self!).PositionMs = (int)a[0]!)
                .M("getCurrentPosition", "()I", (self, _) => ((JMediaPlayer)self!).PositionMs)
                .M("release", "()V", (self, _) => ((JMediaPlayer)self!).State = "released");

            // Cleartext traffic is refused, as in a recent game build.
            Define("android/security/NetworkSecurityPolicy")
                .S("getInstance", "()Landroid/security/NetworkSecurityPolicy;", _ => JPolicy.Instance)
                .M("isCleartextTrafficPermitted", "()Z", (_, _) => false);

            // No setting (the headset's "bluetooth_name" among them) has a value.
            Define("android/provider/Settings$Secure").S("getString",
                "(Landroid/content/ContentResolver;Ljava/lang/String;)Ljava/lang/String;", _ => null);
        }
    }

    internal sealed class JRuntime : JObject
    {
        public static readonly JRuntime Instance = new JRuntime();
        JRuntime() : base("java/lang/Runtime") { }
    }

    internal sealed class JPolicy : JObject
    {
        public static readonly JPolicy Instance = new JPolicy();
        JPolicy() : base("android/security/NetworkSecurityPolicy") { }
    }

    internal sealed class JActivity : JObject
    {
        public static readonly JActivity Instance = new JActivity();
        public readonly JResolver Resolver = new JResolver();
        JActivity() : base("android/app/Activity") { }
    }

    internal sealed class JResolver : JObject
    {
        public JResolver() : base("android/content/ContentResolver") { }
    }

    internal sealed class JFile : JObject
    {
        readonly string _path;
        public JFile(string path) : base("java/io/File") { _path = path; }

        public long Space(Func<DriveInfo, long> figure)
        {
            if (!Directory.Exists(_path) && !File.Exists(_path)) return 0;
            try { return figure(new DriveInfo(Path.GetFullPath(_path))); }
            catch (Exception) { return 0; }
        }
    }

    internal sealed class JMediaPlayer : JObject
    {
        public string? Path;
        public int PositionMs;
        public string State = "idle";
        public JMediaPlayer() : base("android/media/MediaPlayer") { }

        public object? Prepare()
        {
            if (Path == null || State != "idle") throw JavaWorld.Error("java/lang/IllegalStateException", "prepare in state " + State);
            if (!File.Exists(Path)) throw JavaWorld.Error("java/io/IOException", "Prepare failed.: status=0x1 (" + Path + ")");
            State = "prepared";
            return null;
        }

        /// <summary>Moves to <paramref name="to"/> from one of the allowed states, as the MediaPlayer state machine does.</summary>
        public object? Move(string from, string to, params string[] alsoFrom)
        {
            if (State != from && Array.IndexOf(alsoFrom, State) < 0 && State != to)
                throw JavaWorld.Error("java/lang/IllegalStateException", "MediaPlayer cannot go from " + State + " to " + to);
            State = to;
            return null;
        }
    }
}
