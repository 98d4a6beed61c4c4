using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using Xunit;

namespace DRADEREX.AddIns.Tower.Tests
{
    /// <summary>Answers the modal windows (message boxes, dialogs) that code opens, one step after another, from a timer
    /// that ticks inside their modal loops. Each step runs from the window's own message loop, so it may open more windows.</summary>
    internal static class Modal
    {
        public static void Answer(Action body, params (Func<Form, bool> Is, Action<Form> Act)[] steps)
        {
            int next = 0;
            bool posted = false;
            Exception failure = null;
            DateTime last = DateTime.Now;
            using (var timer = new Timer { Interval = 20 })
            {
                timer.Tick += delegate
                {
                    Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
                    if (posted || top == null) return;
                    if (failure == null && next < steps.Length && steps[next].Is(top))
                    {
                        var step = steps[next++];
                        posted = true;
                        last = DateTime.Now;
                        top.BeginInvoke((Action)(() =>
                        {
                            posted = false;
                            try { step.Act(top); } catch (Exception ex) { failure = failure ?? ex; top.Close(); }
                        }));
                    }
                    // A window no step answers is closed (at once after a failed step), so a wrong turn fails the test instead of hanging it.
                    else if (failure != null || (DateTime.Now - last).TotalSeconds > 5)
                    {
                        failure = failure ?? new InvalidOperationException("No step answers the window '" + top.Text + "'.");
                        top.Close();
                    }
                };
                timer.Start();
                body();
            }
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
            Assert.Equal(steps.Length, next);
        }

        public static (Func<Form, bool>, Action<Form>) On<T>(Action<T> act) where T : Form => (f => f is T, f => act((T)f));

        /// <summary>A message box: its text is recorded and it is answered.</summary>
        public static (Func<Form, bool>, Action<Form>) Box(List<string> texts, DialogResult answer = DialogResult.OK)
            => (f => f.GetType().Name == "MessageBoxForm", f =>
            {
                texts.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f));
                f.DialogResult = answer;
            });
    }
}
