namespace OpenPop.Mime
{
    /// <summary>
    /// An e-mail message, as a <see cref="Traverse.IAnswerMessageTraverser{TAnswer}"/> visits it
    /// </summary>
    public class Message
    {
    }
}
