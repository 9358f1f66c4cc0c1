/*
 * A dialog button's caption and the result value it stands for.
 */
namespace BulletTime.Services
{
    public class DialogButton
    {
        public string Text { get; }
        public object Result { get; }

        public DialogButton(string text, object result)
        {
            Text = text;
            Result = result;
        }
    }
}
