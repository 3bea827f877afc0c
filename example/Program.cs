// The example host: plays the part of the native program that loads tfsclient over COM. It reads
// one call a line from standard input, "method|arg|arg...", calls that method of ITFSInterface on
// a new TFS and prints what comes back, freeing each record and string as the host does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace tfsclient.Example
{
    public static class Program
    {
        /// <summary>
        /// The methods whose "array" holds strings. Every other "array" holds records, and every
        /// other out list holds strings.
        /// </summary>
        private static readonly string[] mStringArrayMethods = new string[] { "listFolders", "availableWorkspaces" };

        public static void Main(string[] args)
        {
            ITFSInterface tfs = new TFS();
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Length == 0 || line.StartsWith("#") == true)
                {
                    continue;
                }
                Console.WriteLine("> " + line);
                string[] fields = line.Split('|');
                // Type.GetMethod(string) finds the method by exact, case-sensitive name. If the
                // interface overloaded that name, the call would throw AmbiguousMatchException
                // rather than return null.
                MethodInfo method = typeof(ITFSInterface).GetMethod(fields[0]);
                if (method == null)
                {
                    Console.WriteLine("error: no method " + fields[0]);
                    continue;
                }
                ParameterInfo[] parameters = method.GetParameters();
                object[] values = new object[parameters.Length];
                // Field 0 holds the method name, so arguments start at 1. Out parameters take no
                // field, so field and i drift apart: for m(a, out b, c), the line "m|x|y" gives
                // a=x and c=y.
                int field = 1;
                for (int i = 0; i < parameters.Length; ++i)
                {
                    if (parameters[i].IsOut == false)
                    {
                        // A missing trailing field becomes the empty string. A literal backslash-n
                        // becomes a newline, so multi-line text fits on one input line.
                        string text = field < fields.Length ? fields[field].Replace("\\n", "\n") : "";
                        values[i] = parse(parameters[i].ParameterType, text);
                        ++field;
                    }
                }
                // Invoke writes each out value back into its slot of values, which the next loop
                // reads. An exception thrown by the method arrives wrapped in
                // TargetInvocationException, and nothing here catches it.
                method.Invoke(tfs, values);
                for (int i = 0; i < parameters.Length; ++i)
                {
                    if (parameters[i].IsOut == true)
                    {
                        print(method.Name, parameters[i].Name, values[i]);
                    }
                }
            }
        }

        private static object parse(Type type, string text)
        {
            if (type == typeof(string[]))
            {
                // An empty field gives an empty array. Split alone would give an array holding one
                // empty string.
                return text.Length == 0 ? new string[0] : text.Split(',');
            }
            if (type == typeof(bool))
            {
                // bool.Parse and int.Parse throw on empty or malformed text, so a missing bool or
                // int argument stops the run.
                return bool.Parse(text);
            }
            if (type == typeof(int))
            {
                return int.Parse(text);
            }
            // Any other parameter type gets the raw text.
            return text;
        }

        private static void print(string methodName, string name, object value)
        {
            // The error out value prints only when it is non-empty, so a successful call prints no
            // error line.
            if (name == "errorMessage")
            {
                if (string.IsNullOrEmpty((string)value) == false)
                {
                    Console.WriteLine("error: " + value);
                }
                return;
            }
            if (value is string)
            {
                // No newline is added after the text, so text without a trailing newline runs into
                // the next echo.
                Console.Write(name + ":\n" + value);
                return;
            }
            // This picks how each pointer is read. An "array" from listFolders or
            // availableWorkspaces holds strings, any other "array" holds records, and every other
            // out list holds strings.
            bool strings = name != "array" || Array.IndexOf(mStringArrayMethods, methodName) >= 0;
            IEnumerator enumerator = (IEnumerator)value;
            while (enumerator.MoveNext() == true)
            {
                IntPtr ptr = (IntPtr)enumerator.Current;
                if (strings == true)
                {
                    Console.WriteLine(name + ": " + Marshal.PtrToStringAnsi(ptr));
                }
                else
                {
                    SourceControlFileStat fileStat = Marshal.PtrToStructure<SourceControlFileStat>(ptr);
                    // DestroyStructure frees the strings the record points to. It has to run
                    // before FreeHGlobal releases the block, because it reads those pointers out
                    // of the block.
                    Marshal.DestroyStructure<SourceControlFileStat>(ptr);
                    List<string> parts = new List<string>();
                    foreach (FieldInfo fieldInfo in typeof(SourceControlFileStat).GetFields())
                    {
                        // Public fields print as name=value, in the order reflection returns them.
                        parts.Add(fieldInfo.Name + "=" + fieldInfo.GetValue(fileStat));
                    }
                    Console.WriteLine("record: " + string.Join(" ", parts));
                }
                Marshal.FreeHGlobal(ptr);
            }
        }
    }
}
