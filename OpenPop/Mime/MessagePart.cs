namespace OpenPop.Mime
{
    /// <summary>
    /// A part of a <see cref="Message"/>, as a <see cref="Traverse.IAnswerMessageTraverser{TAnswer}"/> visits it
    /// </summary>
    public class MessagePart
    {
    }
}
