using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BrataTra;
using Xunit;

// Starts the program as a user does and drives its windows from a timer, one step after another:
// a step returns false to be tried again on the next tick. Buttons are pressed after the tick returns,
// so that the timer goes on ticking in the message boxes and dialogs they open.
static class Ui {
 public static int Run(string[] args,params Func<bool>[] steps) {
  int next=0;
  // Past this deadline every form is closed, so Main returns and the step count check fails
  // instead of hanging.
  DateTime deadline=DateTime.Now.AddSeconds(60);
  using (var timer=new Timer{Interval=100}) {
   timer.Tick+=(s,e)=>{
    // Copied first, because closing a form changes OpenForms.
    if (DateTime.Now>deadline) { foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) f.Close(); return; }
    // The index moves on before the step runs. A false result sets it back, so that step is tried
    // again.
    if (next<steps.Length) { int i=next++; if (!steps[i]()) next=i; }
   };
   timer.Start();
   // Main blocks in the message loop, and the timer ticks inside it.
   int code=Program.Main(args);
   Assert.Equal(steps.Length,next);
   return code;
  }
 }

 /// <summary>
 /// The last opened form is taken to be the one on top.
 /// </summary>
 public static Form Top { get { return Application.OpenForms.Cast<Form>().LastOrDefault(); } }

 public static T Get<T>(Func<T,bool> match) where T:Control {
  // Only direct children of the form are searched.
  return Top==null ? null : Top.Controls.OfType<T>().FirstOrDefault(match);
 }

 public static bool Click(string text) {
  var button=Get<Button>(b=>b.Text==text);
  if (button==null || !button.Enabled) return false;
  button.BeginInvoke((Action)button.PerformClick);
  return true;
 }

 // The open message box's text, or null.
 public static string Message() {
  // Only a top form with a private msgbox_text field yields text; any other gives null.
  var field=Top==null ? null : Top.GetType().GetField("msgbox_text",BindingFlags.NonPublic|BindingFlags.Instance);
  return field==null ? null : (string)field.GetValue(Top);
 }

 // Waits for a message box with this text, and closes it.
 public static Func<bool> Expect(string message) {
  return ()=>{ if (Message()!=message) return false; Top.Close(); return true; };
 }

 // Fills the password window's boxes and presses its button.
 public static Func<bool> Password(params string[] values) {
  return ()=>{
   if (!(Top is PasswordForm)) return false;
   var boxes=Top.Controls.OfType<TextBox>().ToArray();
   // When there are fewer values than boxes, the last value fills the rest: Password("x") puts x
   // in both the password and confirm boxes.
   for (int i=0; i<boxes.Length; i++) boxes[i].Text=values[Math.Min(i,values.Length-1)];
   return Click(((Button)Top.AcceptButton).Text);
  };
 }
}
