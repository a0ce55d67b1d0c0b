namespace Example
{
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Plays the native or scripted host: looks up the entry point by name, hands it each string
    /// argument as a pointer to unmanaged memory, prints the record and frees what it was given.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] aArgs)
        {
            MethodInfo entryPoint = aArgs.Length < 2 ? null : typeof(HttpsRequestWithCertCheck.HttpsRequestWithCertCheck).GetMethod(aArgs[0], BindingFlags.Public | BindingFlags.Static);
            if (entryPoint == null)
            {
                Console.Error.WriteLine("usage: example <EntryPoint> <string arguments...> <timeout ms>");
                return 1;
            }

            // StringToHGlobalAuto matches the entry points' PtrToStringAuto on every platform.
            IntPtr[] strings = aArgs.Skip(1).Take(aArgs.Length - 2).Select(Marshal.StringToHGlobalAuto).ToArray();
            object[] parameters = strings.Cast<object>().Concat(new object[] { int.Parse(aArgs[aArgs.Length - 1]) }).ToArray();

            IntPtr record = (IntPtr)entryPoint.Invoke(null, parameters);
            Console.WriteLine(Marshal.PtrToStringUni(record));

            // The record and the strings belong to the host, which frees them once it is done.
            Marshal.FreeHGlobal(record);
            foreach (IntPtr pointer in strings)
                Marshal.FreeHGlobal(pointer);

            return 0;
        }
    }
}
