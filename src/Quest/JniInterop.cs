/*
 * Resolves and holds JNI handles for the Android MediaFormat, MediaCodec, MediaCodec.BufferInfo,
 * MediaMuxer and ByteBuffer classes, and wraps the JNI calls made through them.
 * JavaMediaClasses.Resolve has to run before any handle is used. It fetches classes through
 * Jni.FindClass, which returns global references, and members through Jni.Method, StaticMethod and
 * Field, each of which throws JniException on a miss, so one failed lookup aborts the whole
 * resolution. The call and field wrappers use RawJni when it is bound and AndroidJNI otherwise,
 * then run CheckException, which turns a pending Java exception into a JniException. Globalise,
 * ReleaseLocal and ReleaseGlobal manage reference ownership.
 */
using System;
using BonelabCinematicCamera.Core;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Scripting;

namespace BonelabCinematicCamera.Quest;

/// <summary>
/// Class, method and field handles for the Android media and buffer classes used by the encoder.
/// Class handles are held as global references and released on dispose.
/// </summary>
internal sealed class JavaMediaClasses : IDisposable
{
    /// <summary>
    /// The five *Class fields hold global references and are the only handles Dispose releases. The
    /// remaining fields are JNI method or field IDs, which are not references and need no release,
    /// but they are valid only while their class stays loaded.
    /// </summary>
    public nint MediaFormatClass;
    public nint CreateVideoFormat;
    public nint CreateAudioFormat;
    public nint FormatSetInteger;
    public nint FormatGetInteger;
    public nint FormatContainsKey;
    public nint FormatGetByteBuffer;
    public nint FormatSetByteBuffer;
    public nint FormatToString;
    public nint MediaCodecClass;
    public nint CreateEncoderByType;
    public nint CodecConfigure;
    public nint CodecStart;
    public nint CodecStop;
    public nint CodecRelease;
    public nint CodecFlush;
    public nint DequeueInputBuffer;
    public nint GetInputBuffer;
    public nint QueueInputBuffer;
    public nint DequeueOutputBuffer;
    public nint GetOutputBuffer;
    public nint GetOutputFormat;
    public nint GetInputFormat;
    public nint ReleaseOutputBuffer;
    public nint BufferInfoClass;
    public nint BufferInfoCtor;
    public nint BufferInfoOffset;
    public nint BufferInfoSize;
    public nint BufferInfoPts;
    public nint BufferInfoFlags;
    public nint MediaMuxerClass;
    public nint MuxerCtor;
    public nint MuxerAddTrack;
    public nint MuxerStart;
    public nint MuxerStop;
    public nint MuxerRelease;
    public nint MuxerWriteSampleData;
    public nint ByteBufferClass;
    public nint BufferClear;
    public nint BufferPosition;
    public nint BufferLimit;
    public nint ByteBufferPut;
    public nint ByteBufferGet;
    public nint BufferCapacity;
    public nint BufferRemaining;

    // Optional ByteBuffer bulk transfer methods.
    public nint ByteBufferAllocateDirect;
    public nint ByteBufferPutBuffer;
    public nint BufferFlip;
    /// <summary>
    /// Set to true only when all three optional lookups succeed. If an earlier one succeeded and a
    /// later one threw, some of these handles can be nonzero while this flag is false, so callers
    /// should test the flag rather than the handles.
    /// </summary>
    public bool BulkTransferAvailable;

    /// <summary>
    /// Makes Resolve idempotent. It is set only after every required lookup has succeeded, and
    /// Dispose clears it, so a later Resolve fetches everything again.
    /// </summary>
    private bool _resolved;

    /// <summary>
    /// Returns true with error null on success. On failure it returns false with error holding the
    /// exception description, and any class references obtained so far have already been released.
    /// </summary>
    public bool Resolve(out string error)
    {
        error = null;
        if (_resolved) return true;
        try
        {
            MediaFormatClass = Jni.FindClass("android/media/MediaFormat");
            // Signatures are JNI descriptors. For example,
            // "(Ljava/lang/String;II)Landroid/media/MediaFormat;" takes a String and two ints and
            // returns a MediaFormat, so a wrong descriptor makes the lookup throw "Method not
            // found".
            CreateVideoFormat = Jni.StaticMethod(MediaFormatClass, "createVideoFormat", "(Ljava/lang/String;II)Landroid/media/MediaFormat;");
            CreateAudioFormat = Jni.StaticMethod(MediaFormatClass, "createAudioFormat", "(Ljava/lang/String;II)Landroid/media/MediaFormat;");
            FormatSetInteger = Jni.Method(MediaFormatClass, "setInteger", "(Ljava/lang/String;I)V");
            FormatGetInteger = Jni.Method(MediaFormatClass, "getInteger", "(Ljava/lang/String;)I");
            FormatContainsKey = Jni.Method(MediaFormatClass, "containsKey", "(Ljava/lang/String;)Z");
            FormatGetByteBuffer = Jni.Method(MediaFormatClass, "getByteBuffer", "(Ljava/lang/String;)Ljava/nio/ByteBuffer;");
            FormatSetByteBuffer = Jni.Method(MediaFormatClass, "setByteBuffer", "(Ljava/lang/String;Ljava/nio/ByteBuffer;)V");
            FormatToString = Jni.Method(MediaFormatClass, "toString", "()Ljava/lang/String;");

            // Each class is looked up before its members because every member lookup needs the
            // class handle from the preceding FindClass.
            MediaCodecClass = Jni.FindClass("android/media/MediaCodec");
            CreateEncoderByType = Jni.StaticMethod(MediaCodecClass, "createEncoderByType", "(Ljava/lang/String;)Landroid/media/MediaCodec;");
            CodecConfigure = Jni.Method(MediaCodecClass, "configure", "(Landroid/media/MediaFormat;Landroid/view/Surface;Landroid/media/MediaCrypto;I)V");
            CodecStart = Jni.Method(MediaCodecClass, "start", "()V");
            CodecStop = Jni.Method(MediaCodecClass, "stop", "()V");
            CodecRelease = Jni.Method(MediaCodecClass, "release", "()V");
            CodecFlush = Jni.Method(MediaCodecClass, "flush", "()V");
            DequeueInputBuffer = Jni.Method(MediaCodecClass, "dequeueInputBuffer", "(J)I");
            GetInputBuffer = Jni.Method(MediaCodecClass, "getInputBuffer", "(I)Ljava/nio/ByteBuffer;");
            QueueInputBuffer = Jni.Method(MediaCodecClass, "queueInputBuffer", "(IIIJI)V");
            DequeueOutputBuffer = Jni.Method(MediaCodecClass, "dequeueOutputBuffer", "(Landroid/media/MediaCodec$BufferInfo;J)I");
            GetOutputBuffer = Jni.Method(MediaCodecClass, "getOutputBuffer", "(I)Ljava/nio/ByteBuffer;");
            GetOutputFormat = Jni.Method(MediaCodecClass, "getOutputFormat", "()Landroid/media/MediaFormat;");
            GetInputFormat = Jni.Method(MediaCodecClass, "getInputFormat", "()Landroid/media/MediaFormat;");
            ReleaseOutputBuffer = Jni.Method(MediaCodecClass, "releaseOutputBuffer", "(IZ)V");

            BufferInfoClass = Jni.FindClass("android/media/MediaCodec$BufferInfo");
            // Constructors are looked up by the name "<init>" with a void return, through
            // GetMethodID rather than the static lookup, and Jni.NewObject later calls them.
            BufferInfoCtor = Jni.Method(BufferInfoClass, "<init>", "()V");
            BufferInfoOffset = Jni.Field(BufferInfoClass, "offset", "I");
            BufferInfoSize = Jni.Field(BufferInfoClass, "size", "I");
            // presentationTimeUs is a Java long, hence descriptor "J" and the long field
            // accessors, while the other BufferInfo fields are ints ("I").
            BufferInfoPts = Jni.Field(BufferInfoClass, "presentationTimeUs", "J");
            BufferInfoFlags = Jni.Field(BufferInfoClass, "flags", "I");

            MediaMuxerClass = Jni.FindClass("android/media/MediaMuxer");
            MuxerCtor = Jni.Method(MediaMuxerClass, "<init>", "(Ljava/lang/String;I)V");
            MuxerAddTrack = Jni.Method(MediaMuxerClass, "addTrack", "(Landroid/media/MediaFormat;)I");
            MuxerStart = Jni.Method(MediaMuxerClass, "start", "()V");
            MuxerStop = Jni.Method(MediaMuxerClass, "stop", "()V");
            MuxerRelease = Jni.Method(MediaMuxerClass, "release", "()V");
            MuxerWriteSampleData = Jni.Method(MediaMuxerClass, "writeSampleData", "(ILjava/nio/ByteBuffer;Landroid/media/MediaCodec$BufferInfo;)V");

            ByteBufferClass = Jni.FindClass("java/nio/ByteBuffer");
            // These Buffer methods are looked up on ByteBuffer, so GetMethodID finds them by
            // inheritance. Their descriptors must still name the declared return type,
            // java/nio/Buffer.
            BufferClear = Jni.Method(ByteBufferClass, "clear", "()Ljava/nio/Buffer;");
            BufferPosition = Jni.Method(ByteBufferClass, "position", "(I)Ljava/nio/Buffer;");
            BufferLimit = Jni.Method(ByteBufferClass, "limit", "(I)Ljava/nio/Buffer;");
            ByteBufferPut = Jni.Method(ByteBufferClass, "put", "([BII)Ljava/nio/ByteBuffer;");
            ByteBufferGet = Jni.Method(ByteBufferClass, "get", "([BII)Ljava/nio/ByteBuffer;");
            BufferCapacity = Jni.Method(ByteBufferClass, "capacity", "()I");
            BufferRemaining = Jni.Method(ByteBufferClass, "remaining", "()I");

            // Optional methods. A missing ByteBuffer.put(ByteBuffer) or flip must not fail resolution;
            // it only clears BulkTransferAvailable.
            try
            {
                ByteBufferAllocateDirect = Jni.StaticMethod(ByteBufferClass, "allocateDirect", "(I)Ljava/nio/ByteBuffer;");
                ByteBufferPutBuffer = Jni.Method(ByteBufferClass, "put", "(Ljava/nio/ByteBuffer;)Ljava/nio/ByteBuffer;");
                BufferFlip = Jni.Method(ByteBufferClass, "flip", "()Ljava/nio/Buffer;");
                BulkTransferAvailable = true;
            }
            catch (Exception optionalException)
            {
                BulkTransferAvailable = false;
                ModLog.Debug(() => "Bulk buffer transfer is unavailable: " + ModLog.Describe(optionalException));
            }
            _resolved = true;
            return true;
        }
        catch (Exception exception)
        {
            error = ModLog.Describe(exception);
            ModLog.Error("Could not resolve the Android media classes.", exception);
            // Releases only the class references resolved before the failure, since ReleaseGlobal
            // skips zero handles. It also resets _resolved so a retry starts from scratch.
            Dispose();
            return false;
        }
    }

    public void Dispose()
    {
        Jni.ReleaseGlobal(ref MediaFormatClass);
        Jni.ReleaseGlobal(ref MediaCodecClass);
        Jni.ReleaseGlobal(ref BufferInfoClass);
        Jni.ReleaseGlobal(ref MediaMuxerClass);
        Jni.ReleaseGlobal(ref ByteBufferClass);
        _resolved = false;
    }
}

public sealed class JniException : Exception
{
    public JniException(string message) : base(message) { }
}

/// <summary>
/// Thin JNI adapter: uses the raw native bindings when they are bound and Unity's AndroidJNI otherwise,
/// and turns pending Java exceptions into <see cref="JniException"/>.
/// </summary>
public static partial class Jni
{
    /// <summary>
    /// Shared zero-length argument array, so calls without arguments on the AndroidJNI path
    /// allocate nothing.
    /// </summary>
    private static readonly Il2CppStructArray<jvalue> NoArgs = new(0);

    /// <summary>
    /// Runs after each wrapped call, so a Java exception never stays pending into the next JNI
    /// call. The exception is cleared before anything else touches JNI, and its local reference is
    /// deleted before the throw.
    /// </summary>
    public static void CheckException(string context)
    {
        // On the raw path the message carries only the context, not the Java exception text. The
        // AndroidJNI path below appends the throwable description from DescribeThrowable.
        if (RawJni.IsBound)
        {
            nint rawException = RawJni.ExceptionOccurred();
            if (rawException == IntPtr.Zero) return;
            RawJni.ExceptionClear();
            RawJni.DeleteLocalRef(rawException);
            throw new JniException("Java exception during " + context + " on the encoder worker.");
        }
        nint exception = AndroidJNI.ExceptionOccurred();
        if (exception == IntPtr.Zero) return;
        AndroidJNI.ExceptionClear();
        string message = DescribeThrowable(exception);
        AndroidJNI.DeleteLocalRef(exception);
        throw new JniException("Java exception during " + context + ": " + message);
    }

    public static nint FindClass(string name)
    {
        // Always goes through AndroidJNI, whichever binding is active.
        nint local = AndroidJNI.FindClass(name);
        // Checked before the zero test so that a pending Java exception is raised with its own
        // message, not the generic "Class not found".
        CheckException("FindClass " + name);
        if (local == IntPtr.Zero) throw new JniException("Class not found: " + name);
        // The local reference is promoted to a global one so the class handle stays valid beyond
        // the current local frame. The caller owns the result and must free it with ReleaseGlobal.
        nint global = AndroidJNI.NewGlobalRef(local);
        AndroidJNI.DeleteLocalRef(local);
        return global;
    }

    /// <summary>
    /// Throws JniException either from a pending Java exception or when the returned ID is zero. A
    /// returned value is therefore always usable.
    /// </summary>
    public static nint Method(nint clazz, string name, string signature)
    {
        nint method = AndroidJNI.GetMethodID(clazz, name, signature);
        CheckException("GetMethodID " + name + signature);
        if (method == IntPtr.Zero) throw new JniException("Method not found: " + name + signature);
        return method;
    }

    public static nint StaticMethod(nint clazz, string name, string signature)
    {
        nint method = AndroidJNI.GetStaticMethodID(clazz, name, signature);
        CheckException("GetStaticMethodID " + name + signature);
        if (method == IntPtr.Zero) throw new JniException("Static method not found: " + name + signature);
        return method;
    }

    public static nint Field(nint clazz, string name, string signature)
    {
        nint field = AndroidJNI.GetFieldID(clazz, name, signature);
        CheckException("GetFieldID " + name + ":" + signature);
        if (field == IntPtr.Zero) throw new JniException("Field not found: " + name + ":" + signature);
        return field;
    }

    /// <summary>
    /// A null or empty input yields the shared NoArgs instance. Otherwise the managed values are
    /// copied into a new IL2CPP array for the AndroidJNI calls.
    /// </summary>
    public static Il2CppStructArray<jvalue> Args(params jvalue[] values)
    {
        return values == null || values.Length == 0 ? NoArgs : new Il2CppStructArray<jvalue>(values);
    }

    /// <summary>
    /// Each helper fills exactly one member of the jvalue union. The member must match the
    /// parameter type in the method's descriptor: i for int, j for long, z for boolean, l for
    /// object, f for float.
    /// </summary>
    public static jvalue Int(int value) { return new jvalue { i = value }; }
    public static jvalue Long(long value) { return new jvalue { j = value }; }
    public static jvalue Bool(bool value) { return new jvalue { z = value }; }
    public static jvalue Object(nint value) { return new jvalue { l = value }; }
    public static jvalue Float(float value) { return new jvalue { f = value }; }

    public static nint NewString(string value)
    {
        // A null string is sent as an empty Java string, so the result is never a null handle
        // because of the input. The returned local reference is owned by the caller.
        nint stringHandle = AndroidJNI.NewStringUTF(value ?? string.Empty);
        CheckException("NewStringUTF");
        return stringHandle;
    }

    /// <summary>
    /// Every Call* wrapper follows one pattern: dispatch on RawJni.IsBound, then CheckException. A
    /// Java exception thrown by the invoked method therefore surfaces here as JniException.
    /// </summary>
    public static void CallVoid(nint obj, nint method, params jvalue[] args)
    {
        if (RawJni.IsBound) RawJni.CallVoid(obj, method, args);
        else AndroidJNI.CallVoidMethod(obj, method, Args(args));
        CheckException("CallVoidMethod");
    }

    public static int CallInt(nint obj, nint method, params jvalue[] args)
    {
        int value = RawJni.IsBound ? RawJni.CallInt(obj, method, args) : AndroidJNI.CallIntMethod(obj, method, Args(args));
        CheckException("CallIntMethod");
        return value;
    }

    public static long CallLong(nint obj, nint method, params jvalue[] args)
    {
        long value = RawJni.IsBound ? RawJni.CallLong(obj, method, args) : AndroidJNI.CallLongMethod(obj, method, Args(args));
        CheckException("CallLongMethod");
        return value;
    }

    public static bool CallBool(nint obj, nint method, params jvalue[] args)
    {
        bool value = RawJni.IsBound ? RawJni.CallBoolean(obj, method, args) : AndroidJNI.CallBooleanMethod(obj, method, Args(args));
        CheckException("CallBooleanMethod");
        return value;
    }

    public static nint CallObject(nint obj, nint method, params jvalue[] args)
    {
        // Object results are local references. Keep one past the current frame with Globalise, or
        // free it with ReleaseLocal.
        nint value = RawJni.IsBound ? RawJni.CallObject(obj, method, args) : AndroidJNI.CallObjectMethod(obj, method, Args(args));
        CheckException("CallObjectMethod");
        return value;
    }

    public static nint CallStaticObject(nint clazz, nint method, params jvalue[] args)
    {
        nint value = RawJni.IsBound ? RawJni.CallStaticObject(clazz, method, args) : AndroidJNI.CallStaticObjectMethod(clazz, method, Args(args));
        CheckException("CallStaticObjectMethod");
        return value;
    }

    public static void CallStaticVoid(nint clazz, nint method, params jvalue[] args)
    {
        if (RawJni.IsBound) RawJni.CallStaticVoid(clazz, method, args);
        else AndroidJNI.CallStaticVoidMethod(clazz, method, Args(args));
        CheckException("CallStaticVoidMethod");
    }

    public static nint NewObject(nint clazz, nint constructor, params jvalue[] args)
    {
        // Unlike the call wrappers, construction always uses AndroidJNI. A zero result with no
        // pending exception still throws "Constructor returned null".
        nint value = AndroidJNI.NewObject(clazz, constructor, Args(args));
        CheckException("NewObject");
        if (value == IntPtr.Zero) throw new JniException("Constructor returned null");
        return value;
    }

    /// <summary>
    /// Consumes its argument: the local reference is deleted, so only the returned global handle
    /// may be used afterwards. A zero input returns zero without any JNI call.
    /// </summary>
    public static nint Globalise(nint local)
    {
        if (local == IntPtr.Zero) return IntPtr.Zero;
        nint global;
        if (RawJni.IsBound)
        {
            global = RawJni.NewGlobalRef(local);
            RawJni.DeleteLocalRef(local);
        }
        else
        {
            global = AndroidJNI.NewGlobalRef(local);
            AndroidJNI.DeleteLocalRef(local);
        }
        return global;
    }

    public static void ReleaseLocal(ref nint reference)
    {
        // Zeroing the caller's variable through ref makes repeated release calls harmless, because
        // the second call sees zero and returns.
        if (reference == IntPtr.Zero) return;
        if (RawJni.IsBound) RawJni.DeleteLocalRef(reference);
        else AndroidJNI.DeleteLocalRef(reference);
        reference = IntPtr.Zero;
    }

    public static void ReleaseGlobal(ref nint reference)
    {
        if (reference == IntPtr.Zero) return;
        if (RawJni.IsBound) RawJni.DeleteGlobalRef(reference);
        else AndroidJNI.DeleteGlobalRef(reference);
        reference = IntPtr.Zero;
    }

    public static void ClearException()
    {
        // Discards any pending Java exception without reading or reporting it.
        if (RawJni.IsBound) RawJni.ExceptionClear();
        else AndroidJNI.ExceptionClear();
    }

    public static int GetIntField(nint target, nint field)
    {
        // Reads a field through an ID from Jni.Field, for example BufferInfoSize or
        // BufferInfoOffset on a BufferInfo object.
        int value = RawJni.IsBound ? RawJni.GetIntField(target, field) : AndroidJNI.GetIntField(target, field);
        CheckException("GetIntField");
        return value;
    }

    public static long GetLongField(nint target, nint field)
    {
        // Used for long fields such as BufferInfoPts, the "J" presentationTimeUs.
        long value = RawJni.IsBound ? RawJni.GetLongField(target, field) : AndroidJNI.GetLongField(target, field);
        CheckException("GetLongField");
        return value;
    }

    public static void SetIntField(nint target, nint field, int value)
    {
        // Field writes are checked the same way as the calls, so a failure throws here rather than
        // at a later JNI call.
        if (RawJni.IsBound) RawJni.SetIntField(target, field, value);
        else AndroidJNI.SetIntField(target, field, value);
        CheckException("SetIntField");
    }

    public static void SetLongField(nint target, nint field, long value)
    {
        if (RawJni.IsBound) RawJni.SetLongField(target, field, value);
        else AndroidJNI.SetLongField(target, field, value);
        CheckException("SetLongField");
    }

#pragma warning disable CA1416
    public static nint NewByteArray(byte[] source, int count)
    {
        if (RawJni.IsBound)
        {
            nint array = RawJni.NewByteArray(source, count);
            CheckException("NewByteArray/SetByteArrayRegion");
            return array;
        }
        // Clamps count to the range from 0 to the source length. For example, count 10 with a
        // 4-byte source gives 4, a count of -3 gives 0, and a null source gives 0 and an empty
        // Java array.
        count = Math.Min(Math.Max(0, count), source?.Length ?? 0);
        // The bytes are staged in an IL2CPP array because AndroidJNI.ToByteArray takes that type
        // rather than a managed byte[].
        Il2CppStructArray<byte> bytes = new(count);
        if (count > 0) new ReadOnlySpan<byte>(source, 0, count).CopyTo(bytes.AsSpan());
        nint javaArray = AndroidJNI.ToByteArray(bytes);
        CheckException("ToByteArray");
        return javaArray;
    }

    public static byte[] ReadByteArray(nint array, int count)
    {
        if (RawJni.IsBound)
        {
            byte[] value = RawJni.ReadByteArray(array, count);
            CheckException("GetByteArrayRegion");
            return value;
        }
        // FromByteArray copies the whole Java array, and only the first count bytes are kept. For
        // example, a 100-byte Java array read with count 40 returns 40 bytes, and a count above
        // 100 returns all 100.
        Il2CppStructArray<byte> bytes = AndroidJNI.FromByteArray(array);
        // A null result from FromByteArray returns an empty array rather than null.
        if (bytes == null) return Array.Empty<byte>();
        count = Math.Min(Math.Max(0, count), bytes.Length);
        byte[] data = new byte[count];
        Span<byte> source = bytes.AsSpan();
        source[..count].CopyTo(data);
        return data;
    }
#pragma warning restore CA1416

    public static string ReadString(nint javaString)
    {
        // A zero handle returns null without calling JNI. Any other handle is read through
        // AndroidJNI regardless of the binding.
        if (javaString == IntPtr.Zero) return null;
        string value = AndroidJNI.GetStringUTFChars(javaString);
        CheckException("GetStringUTFChars");
        return value;
    }

}
