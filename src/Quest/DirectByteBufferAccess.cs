using System;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using BonelabCinematicCamera.Core;
using UnityEngine;

namespace BonelabCinematicCamera.Quest
{
    /// <summary>
    /// Establishes whether a Java direct <c>ByteBuffer</c> can be written through by
    /// address.
    /// <para>
    /// Writing natively into the buffer's address avoids a managed-to-native copy
    /// through the Java API for every frame.
    /// </para>
    /// <para>
    /// But no Android guarantee makes the buffer's hidden <c>address</c> field the
    /// storage that <c>get</c> returns, and reading through a pointer that names
    /// memory nothing maps is an access violation rather than an exception. So
    /// regions are read through the pointer and read back through the Java API,
    /// and the pointer path is used only once both agree.
    /// </para>
    /// </summary>
    internal sealed class DirectByteBufferAccess
    {
        /// <summary>How much of each region of a buffer is compared.</summary>
        private const int VerificationBytes = 64;

        /// <summary>
        /// This stays zero until Resolve finds the field, and Confirm refuses to check while it is
        /// zero.
        /// </summary>
        private IntPtr _addressField;

        /// <summary>The result of probing, for the log: why the path is off, or how it was verified.</summary>
        public string Status { get; private set; } = "not probed";

        /// <summary>Whether the pointer-written buffer is confirmed and therefore usable.</summary>
        public bool Available { get; private set; }

        /// <summary>Resolves the hidden <c>address</c> field. Failure disables the path, at once and quietly.</summary>
        public void Resolve(IntPtr byteBufferClass)
        {
            if (byteBufferClass == IntPtr.Zero)
            {
                Status = "the ByteBuffer class was unavailable";
                return;
            }

            try
            {
                // The field is a long ("J") holding the buffer's native address.
                _addressField = AndroidJNI.GetFieldID(byteBufferClass, "address", "J");
                // This clears the pending exception from a missing field, so the next JNI call is
                // not broken and a zero ID marks the path unavailable.
                AndroidJNI.ExceptionClear();
            }
            catch (Exception ex)
            {
                _addressField = IntPtr.Zero;
                Status = "the address field could not be read: " + ModLog.Describe(ex);
                return;
            }

            if (_addressField == IntPtr.Zero)
            {
                Status = "this platform does not expose the buffer address";
            }
        }

        /// <summary>Takes the pointer path off at once, for a failure seen at run time.</summary>
        public void Disable(string reason)
        {
            // Only Verify sets Available to true, so after Disable the path stays off until Verify
            // succeeds again.
            Available = false;
            Status = reason;
        }

        /// <summary>
        /// Compares a region read through the pointer with the same region read
        /// through the Java API.
        /// </summary>
        private static bool RegionMatches(IntPtr byteBuffer, IntPtr address, JavaMediaClasses java,
            int offset, int count, out string failure)
        {
            failure = null;
            IntPtr javaCheck = IntPtr.Zero;
            try
            {
                byte[] ours = new byte[count];
                Marshal.Copy(IntPtr.Add(address, offset), ours, 0, count);

                javaCheck = AndroidJNI.NewByteArray(count);
                Jni.CheckException("NewByteArray for the direct buffer check");
                if (javaCheck == IntPtr.Zero)
                {
                    failure = "the check could not allocate";
                    return false;
                }

                // position(offset) followed by get(dst, 0, count) reads the same range the pointer
                // copy read. Both calls return the buffer itself, which is released at once
                // because only the side effect matters.
                IntPtr position = Jni.CallObject(byteBuffer, java.BufferPosition, Jni.Int(offset));
                Jni.ReleaseLocal(ref position);
                IntPtr returned = Jni.CallObject(byteBuffer, java.ByteBufferGet,
                    Jni.Object(javaCheck), Jni.Int(0), Jni.Int(count));
                Jni.ReleaseLocal(ref returned);

                Il2CppStructArray<byte> javaBytesArray = AndroidJNI.FromByteArray(javaCheck);
                // A short read counts as failure rather than comparing fewer bytes.
                if (javaBytesArray == null || javaBytesArray.Length < count)
                {
                    failure = "the check read nothing back";
                    return false;
                }

                ReadOnlySpan<byte> javaBytes = javaBytesArray.AsSpan().Slice(0, count);
                for (int i = 0; i < count; i++)
                {
                    if (javaBytes[i] != ours[i])
                    {
                        failure = $"the pointer and Java disagreed at byte {i} of the region";
                        return false;
                    }
                }
                return true;
            }
            finally
            {
                Jni.ReleaseLocal(ref javaCheck);
            }
        }

        /// <summary>
        /// Confirms that the pointer and the API are the same storage.
        /// <para>
        /// A single byte cannot do this: a stale address can yield bytes that happen
        /// to agree. So a full region is compared at the start of the buffer and
        /// another at its end.
        /// </para>
        /// </summary>
        public void Verify(IntPtr byteBuffer, IntPtr address, int capacity, JavaMediaClasses java)
        {
            if (Confirm(byteBuffer, address, capacity, java, out string failure))
            {
                Available = true;
                Status = $"verified over {capacity} bytes";
            }
            else
            {
                Status = failure;
            }
        }

        /// <summary>
        /// Confirms that a buffer's pointer is its storage and leaves it in a known
        /// state — cleared — so that it can be read by the Java API afterwards
        /// without adjustment.
        /// </summary>
        public bool Confirm(IntPtr byteBuffer, IntPtr address, int capacity, JavaMediaClasses java,
            out string failure)
        {
            failure = null;
            if (_addressField == IntPtr.Zero || address == IntPtr.Zero || capacity <= 0)
            {
                failure = "no address to check";
                return false;
            }

            try
            {
                // For capacity 1000 the regions are [0,64) and [936,1000). For capacity 40 a
                // single region of 40 bytes covers everything.
                int span = Math.Min(VerificationBytes, capacity);

                // Start of the buffer, where a fresh buffer and a stale address
                // disagree first.
                if (!RegionMatches(byteBuffer, address, java, 0, span, out string firstFailure))
                {
                    failure = "at the start of the buffer, " + firstFailure;
                    return false;
                }

                // Far from the start, so that the two cannot merely coincide on an
                // empty buffer or on a run of zeros.
                int farOffset = capacity - span;
                // farOffset is zero when capacity is at most 64, because the first region already
                // covered the whole buffer.
                if (farOffset > 0
                    && !RegionMatches(byteBuffer, address, java, farOffset, span,
                        out string laterFailure))
                {
                    failure = $"at byte {farOffset} of {capacity}, " + laterFailure;
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                failure = "the read-back check failed: " + ModLog.Describe(ex);
                return false;
            }
            finally
            {
                try
                {
                    // clear() resets position to 0 and limit to capacity, undoing the positioning
                    // in RegionMatches on every outcome. Its own failure is ignored so it cannot
                    // replace the check's result.
                    IntPtr cleared = Jni.CallObject(byteBuffer, java.BufferClear);
                    Jni.ReleaseLocal(ref cleared);
                }
                catch { }
            }
        }

        /// <summary>
        /// Copies managed pixels into the natively owned buffer through its address.
        /// </summary>
        public static void Write(IntPtr address, byte[] source, int count)
        {
            // Invalid arguments make this do nothing. The count must also stay within the capacity
            // that Confirm checked.
            if (address == IntPtr.Zero || source == null || count <= 0 || count > source.Length) return;
            Marshal.Copy(source, 0, address, count);
        }
    }
}
