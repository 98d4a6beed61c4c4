using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using AMSPRO;
using DRADEREX.AddIns.Tower.Ui;

namespace DRADEREX.AddIns.Tower.Tests
{
    /// <summary>Opens the Tower form on the host stand-in and reaches its private controls and handlers, as a user would through the screen.</summary>
    internal static class FormDriver
    {
        public static TowerForm Open(IAMSApi api, IAddInSettings settings = null)
        {
            // Mono posts all awaits to one control made on the first UI thread; bring them to this test's thread.
            var post = new Control();
            post.CreateControl();
            typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic)?.SetValue(null, post);
            var form = new TowerForm(api, settings);
            form.Show();
            Application.DoEvents();
            return form;
        }

        public static T Get<T>(object o, string name)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null) return (T)f.GetValue(o);
            }
            throw new MissingFieldException(o.GetType().Name, name);
        }

        public static object Call(object o, string name, params object[] args)
        {
            MethodInfo m = o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            try { return m.Invoke(o, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        /// <summary>Every control below a control, depth first.</summary>
        public static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        /// <summary>Runs an async handler of the form to its end, pumping the form's messages meanwhile.</summary>
        public static void Run(object o, string name, params object[] args)
        {
            var task = (Task)Call(o, name, args);
            while (!task.IsCompleted) Application.DoEvents();
            task.GetAwaiter().GetResult();
        }
    }
}
