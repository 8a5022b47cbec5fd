using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace Jalterex.FirmwareUpdater.Tests
{
    /// <summary>
    /// Writes firmware files in the frame format, and finds the controls of a form by name.
    /// </summary>
    internal static class Files
    {
        public static byte[] Frame(byte type, string text) => Frame(type, Encoding.ASCII.GetBytes(text));

        public static byte[] Frame(byte type, byte[] payload) =>
            new[] { type }.Concat(BitConverter.GetBytes(payload.Length)).Concat(payload).ToArray();

        public static string Write(string name, params byte[][] frames)
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, name);
            File.WriteAllBytes(path, frames.SelectMany(x => x).ToArray());
            return path;
        }

        public static T Find<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).Single();

        /// <summary>
        /// Runs the message loop of this thread until the condition holds or the seconds pass.
        /// </summary>
        public static bool PumpUntil(Func<bool> condition, int seconds = 5)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < end)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            return condition();
        }

        /// <summary>
        /// Closes, from a timer of this thread's message loop, each window that opens beside the
        /// form, such as a modal message box, and lists it.
        /// </summary>
        public static Timer CloseOtherWindows(Form form, List<Form> closed)
        {
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (var other in Application.OpenForms.Cast<Form>().Where(x => x != form).ToList())
                {
                    closed.Add(other);
                    other.Close();
                }
            };
            timer.Start();
            return timer;
        }

        /// <summary>
        /// Drops every handler of the object's events, such as those a disposed MainForm left on
        /// the shared GpsSerialPort.
        /// </summary>
        public static void ForgetHandlers(object target)
        {
            foreach (var field in target.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
                if (typeof(Delegate).IsAssignableFrom(field.FieldType))
                    field.SetValue(target, null);
        }
    }
}
