/*
 * Loads the DWG export assembly from the test output folder and finds its static BatchEmbedImages
 * entry by name alone. It then calls that entry through reflection with a file list and a message
 * argument, which the call writes back into the argument array. One test sets the entry type's
 * public static options and expects failure with a no-AutoCAD message and an empty install list.
 * The other expects an empty list to succeed.
 */
using System.Reflection;
using Xunit;

namespace PelveRio.Tests.Acad
{
    // 005 is loaded the way the DWG export loads it: by file, then by the method name alone.
    public class DwgPostTests
    {
        private static MethodInfo Entry(out Type type)
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            var asm = Assembly.LoadFrom(Path.Combine(dir, "PelveRio.DwgPost.dll"));
            foreach (var t in asm.GetTypes())
            {
                // Both public and non-public statics are searched, and the first type that holds
                // the name wins.
                var m = t.GetMethod("BatchEmbedImages", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (m != null) { type = t; return m; }
            }
            throw new Xunit.Sdk.XunitException("BatchEmbedImages not found");
        }

        [Fact]
        public void Export_entry_reports_no_autocad_and_lists_no_installs()
        {
            var m = Entry(out var t);
            const BindingFlags pub = BindingFlags.Static | BindingFlags.Public;
            t.GetField("EmbedPdfUnderlays", pub)!.SetValue(null, true);
            t.GetField("PreferredVersion", pub)!.SetValue(null, "Auto");
            t.GetField("CancelCheck", pub)!.SetValue(null, (Func<bool>)(() => false));
            var dwg = Path.GetTempFileName();
            // The second slot is a by-ref string, so after Invoke it holds the message the method
            // set.
            var args = new object[] { new List<string> { dwg }, "" };
            var ok = m.Invoke(null, args);
            // CancelCheck goes back to null after the call because static fields keep their values
            // for the rest of the test run.
            t.GetField("CancelCheck", pub)!.SetValue(null, null);
            Assert.Equal(false, ok);
            Assert.Contains("No compatible AutoCAD found", (string)args[1]);
            var list = (System.Collections.IEnumerable)t.GetMethod("ListInstalls", pub, null, Type.EmptyTypes, null)!.Invoke(null, null)!;
            Assert.Empty(list.Cast<object>());
        }

        [Fact]
        public void Empty_batch_is_a_successful_no_op()
        {
            var args = new object[] { new List<string>(), "" };
            Assert.Equal(true, Entry(out _).Invoke(null, args));
            Assert.Equal("No DWG files to process.", args[1]);
        }
    }
}
