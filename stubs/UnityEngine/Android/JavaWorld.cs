// Stand-in for the Android Java side that Unity's AndroidJNI reaches (not a JVM): one handle table and the classes the mod looks up by name and signature.
using System;
using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>
    /// The managed "Java world" behind AndroidJNI and AndroidJavaObject. Handles (local and global
    /// references, method and field ids) are numbers in one thread-safe table; a pending Java
    /// exception is kept per thread, as JNI does. The public members are hooks for a host or test.
    /// </summary>
    public static partial class JavaWorld
    {
        static readonly object Gate = new object();
        static readonly Dictionary<nint, object> Refs = new Dictionary<nint, object>();
        static readonly Dictionary<nint, object> Ids = new Dictionary<nint, object>();
        static readonly Dictionary<string, JClass> Classes = new Dictionary<string, JClass>();
        static long _lastHandle = 0x1000;
        [ThreadStatic] static JThrowable? _pending;

        static JavaWorld()
        {
            DefineLang();
            DefineMedia();
            DefineDevice();
        }

        /// <summary>Local and global references currently alive (a leak shows as a growing count).</summary>
        public static int LiveReferences { get { lock (Gate) return Refs.Count; } }

        // ---------------------------------------------------------------- handles

        internal static nint NewRef(object? value)
        {
            if (value == null) return IntPtr.Zero;
            lock (Gate)
            {
                // Local and global references share this one table and each stays until DeleteRef;
                // a real VM keeps local references apart from global ones, per thread, and frees
                // local ones without an explicit delete.
                nint handle = (nint)(++_lastHandle);
                Refs[handle] = value;
                return handle;
            }
        }

        internal static object? Deref(nint handle)
        {
            if (handle == IntPtr.Zero) return null;
            lock (Gate)
            {
                if (Refs.TryGetValue(handle, out object? value)) return value;
            }
            // A real VM aborts on a deleted or invented reference; here it fails loudly instead.
            throw new InvalidOperationException("JNI: use of a deleted or unknown reference 0x" + ((long)handle).ToString("x"));
        }

        internal static void DeleteRef(nint handle)
        {
            if (handle == IntPtr.Zero) return;
            lock (Gate) Refs.Remove(handle);
        }

        static nint IdOf(JMember member)
        {
            lock (Gate)
            {
                if (member.Id == IntPtr.Zero)
                {
                    member.Id = (nint)(++_lastHandle);
                    Ids[member.Id] = member;
                }
                return member.Id;
            }
        }

        static T Member<T>(nint id) where T : JMember
        {
            lock (Gate)
            {
                if (Ids.TryGetValue(id, out object? member) && member is T typed) return typed;
            }
            throw new InvalidOperationException("JNI: unknown method or field id 0x" + ((long)id).ToString("x"));
        }

        // ---------------------------------------------------------------- exceptions

        internal static nint TakeOccurred() => _pending == null ? IntPtr.Zero : NewRef(_pending);
        internal static void ClearPending() => _pending = null;

        internal static JavaThrow Error(string className, string? message) =>
            new JavaThrow(new JThrowable(className, message));

        static void Raise(Exception ex)
        {
            _pending = ex is JavaThrow thrown ? thrown.Throwable
                : new JThrowable(ex is IOException || ex is UnauthorizedAccessException ? "java/io/IOException"
                    : ex is ArgumentException ? "java/lang/IllegalArgumentException"
                    : ex is InvalidCastException || ex is NullReferenceException ? "java/lang/NullPointerException"
                    : "java/lang/RuntimeException", ex.Message);
        }

        // ---------------------------------------------------------------- classes and members

        static JClass Define(string name, JClass? super = null)
        {
            var cls = new JClass(name, super ?? (name == "java/lang/Object" ? null : Classes["java/lang/Object"]));
            Classes[name] = cls;
            return cls;
        }

        internal static JClass? ClassNamed(string name)
        {
            Classes.TryGetValue(name.Replace('.', '/'), out JClass? cls);
            return cls;
        }

        internal static JClass ClassOf(object value) => value switch
        {
            JObject obj => obj.Class,
            string => Classes["java/lang/String"],
            JClass => Classes["java/lang/Class"],
            _ => Classes["java/lang/Object"],
        };

        internal static nint FindClass(string name)
        {
            JClass? cls = ClassNamed(name);
            if (cls == null) { _pending = new JThrowable("java/lang/NoClassDefFoundError", name); return IntPtr.Zero; }
            return NewRef(cls);
        }

        internal static nint MemberId(nint classHandle, string name, string signature, bool isStatic, bool isField)
        {
            JClass cls = Deref(classHandle) as JClass ?? throw new InvalidOperationException("JNI: not a class reference");
            for (JClass? c = cls; c != null; c = c.Super)
            {
                var table = isField ? c.Fields : c.Methods;
                if (table.TryGetValue(name + signature, out JMember? member) && member.Static == isStatic)
                    return IdOf(member);
            }
            _pending = new JThrowable(isField ? "java/lang/NoSuchFieldError" : "java/lang/NoSuchMethodError",
                (isStatic ? "static " : "") + cls.Name + "." + name + signature);
            return IntPtr.Zero;
        }

        // ---------------------------------------------------------------- calls

        /// <summary>A JNI call: arguments are read from the jvalues by the method's parameter types.</summary>
        internal static object? Call(nint target, nint methodId, Il2CppStructArray<jvalue>? args)
        {
            JMethod method = Member<JMethod>(methodId);
            try
            {
                var values = new object?[method.Parameters.Length];
                for (int n = 0; n < values.Length; n++)
                {
                    if (args == null || n >= args.Length) throw new ArgumentException("missing argument " + n + " for " + method.Name + method.Signature);
                    jvalue v = args[n];
                    values[n] = method.Parameters[n][0] switch
                    {
                        'Z' => v.z, 'B' => v.b, 'C' => v.c, 'S' => v.s, 'I' => v.i, 'J' => v.j, 'F' => v.f, 'D' => v.d,
                        _ => Deref(v.l),
                    };
                }
                return Invoke(method, method.Static ? null : Deref(target), values);
            }
            catch (InvalidOperationException) { throw; }
            catch (Exception ex) { Raise(ex); return null; }
        }

        static object? Invoke(JMethod method, object? self, object?[] values)
        {
            try
            {
                // A real VM does not turn a null receiver in a JNI instance call into a Java
                // exception; it aborts or crashes. Here the call leaves a pending
                // NullPointerException instead, and a constructor is exempt because its body
                // creates the object.
                if (!method.Static && method.Name != "<init>" && self == null)
                    throw Error("java/lang/NullPointerException", "call of " + method.Name + " on null");
                return method.Body(self, values);
            }
            catch (Exception ex) { Raise(ex); return null; }
        }

        internal static object? GetField(nint target, nint fieldId)
        {
            JField field = Member<JField>(fieldId);
            try { return field.Get(field.Static ? null : Deref(target)); }
            catch (InvalidOperationException) { throw; }
            catch (Exception ex) { Raise(ex); return null; }
        }

        internal static void SetField(nint target, nint fieldId, object value)
        {
            JField field = Member<JField>(fieldId);
            try
            {
                if (field.Set == null) throw Error("java/lang/IllegalAccessError", field.Name + " is final");
                field.Set(field.Static ? null : Deref(target), value);
            }
            catch (InvalidOperationException) { throw; }
            catch (Exception ex) { Raise(ex); }
        }

        /// <summary>
        /// A call from AndroidJavaObject: the method is chosen by name and by the managed argument
        /// values, as Unity builds the signature from them. A Java failure becomes an
        /// AndroidJavaException.
        /// </summary>
        internal static object? CallByName(JClass cls, object? self, string name, bool isStatic, object?[] args)
        {
            JMethod? method = null;
            for (JClass? c = cls; c != null && method == null; c = c.Super)
            {
                foreach (JMember member in c.Methods.Values)
                {
                    if (member is JMethod m && m.Name == name && m.Static == isStatic && Accepts(m, args)) { method = m; break; }
                }
            }
            if (method == null)
                throw new AndroidJavaException("java.lang.NoSuchMethodError: no method " + name + " with " + args.Length + " matching argument(s) in " + cls.Name);
            object? result = Invoke(method, self, args);
            JThrowable? thrown = _pending;
            if (thrown != null) { _pending = null; throw new AndroidJavaException(thrown.ToString()); }
            return result;
        }

        internal static object? GetStaticByName(JClass cls, string name)
        {
            for (JClass? c = cls; c != null; c = c.Super)
            {
                foreach (JMember member in c.Fields.Values)
                {
                    if (member is JField f && f.Static && f.Name == name) return f.Get(null);
                }
            }
            throw new AndroidJavaException("java.lang.NoSuchFieldError: " + cls.Name + "." + name);
        }

        static bool Accepts(JMethod method, object?[] args)
        {
            if (method.Parameters.Length != args.Length) return false;
            for (int n = 0; n < args.Length; n++)
            {
                string p = method.Parameters[n];
                object? a = args[n];
                bool ok = p[0] switch
                {
                    'I' => a is int, 'J' => a is long || a is int, 'Z' => a is bool, 'F' => a is float,
                    'D' => a is double || a is float, 'L' or '[' => a == null || a is JObject || a is JClass || a is Array
                        || (a is string && (p == "Ljava/lang/String;" || p == "Ljava/lang/Object;" || p == "Ljava/lang/CharSequence;")),
                    _ => false,
                };
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>The parameter descriptors of a method signature, e.g. "(I[BJ)V" gives I, [B, J.</summary>
        internal static string[] ParseParameters(string signature)
        {
            var list = new List<string>();
            int i = signature.IndexOf('(') + 1;
            while (i > 0 && i < signature.Length && signature[i] != ')')
            {
                int start = i;
                while (signature[i] == '[') i++;
                i = signature[i] == 'L' ? signature.IndexOf(';', i) + 1 : i + 1;
                list.Add(signature.Substring(start, i - start));
            }
            return list.ToArray();
        }
    }

    internal abstract class JMember
    {
        public string Name = "", Signature = "";
        public bool Static;
        public nint Id;
    }

    internal sealed class JMethod : JMember
    {
        public string[] Parameters = Array.Empty<string>();
        public Func<object?, object?[], object?> Body = (_, _) => null;
    }

    internal sealed class JField : JMember
    {
        public Func<object?, object?> Get = _ => null;
        public Action<object?, object?>? Set;
    }

    /// <summary>A Java class: members keyed by name plus signature, and its superclass.</summary>
    internal sealed class JClass
    {
        public readonly string Name;
        public readonly JClass? Super;
        public readonly Dictionary<string, JMember> Methods = new Dictionary<string, JMember>();
        public readonly Dictionary<string, JMember> Fields = new Dictionary<string, JMember>();

        public JClass(string name, JClass? super) { Name = name; Super = super; }

        /// <summary>An instance method (or constructor, "&lt;init&gt;", whose body returns the new object).</summary>
        public JClass M(string name, string signature, Func<object?, object?[], object?> body) => Add(name, signature, false, body);

        public JClass S(string name, string signature, Func<object?[], object?> body) => Add(name, signature, true, (_, a) => body(a));

        public JClass F(string name, string signature, Func<object?, object?> get, Action<object?, object?>? set = null)
        {
            Fields[name + signature] = new JField { Name = name, Signature = signature, Get = get, Set = set };
            return this;
        }

        public JClass SF(string name, string signature, Func<object?> get)
        {
            Fields[name + signature] = new JField { Name = name, Signature = signature, Static = true, Get = _ => get() };
            return this;
        }

        JClass Add(string name, string signature, bool isStatic, Func<object?, object?[], object?> body)
        {
            Methods[name + signature] = new JMethod
            {
                Name = name, Signature = signature, Static = isStatic, Body = body,
                Parameters = JavaWorld.ParseParameters(signature),
            };
            return this;
        }

        public override string ToString() => "class " + Name.Replace('/', '.');
    }

    /// <summary>Base of the Java objects that are not strings, arrays or classes.</summary>
    internal abstract class JObject
    {
        public readonly JClass Class;
        protected JObject(string className) { Class = JavaWorld.ClassNamed(className)!; }
        public override string ToString() => Class.Name.Replace('/', '.') + "@" + GetHashCode().ToString("x");
    }

    internal sealed class JThrowable : JObject
    {
        public readonly string Name;
        public readonly string? Message;
        /// <summary>
        /// Every throwable here has the class java/lang/Throwable, whatever its Name, so ClassOf or
        /// a class check sees Throwable. In Java, by contrast, a NoSuchMethodError object's class
        /// is NoSuchMethodError.
        /// </summary>
        public JThrowable(string name, string? message) : base("java/lang/Throwable") { Name = name; Message = message; }
        public override string ToString() => Name.Replace('/', '.') + (Message == null ? "" : ": " + Message);
    }

    /// <summary>Thrown inside a Java body; the call turns it into the thread's pending exception.</summary>
    internal sealed class JavaThrow : Exception
    {
        public readonly JThrowable Throwable;
        public JavaThrow(JThrowable throwable) : base(throwable.ToString()) { Throwable = throwable; }
    }
}
