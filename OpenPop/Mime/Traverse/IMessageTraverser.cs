using OpenPop.Mime;

namespace OpenPop.Mime.Traverse
{
    /// <summary>
    /// A visitor that is passed along a <see cref="Message"/> and its <see cref="MessagePart"/>s
    /// and gives an answer for each element it visits.
    /// </summary>
    /// <typeparam name="TAnswer">The type of the answers that the visitor returns for each element</typeparam>
    public interface IAnswerMessageTraverser<TAnswer>
    {
        /// <summary>
        /// Visits a <see cref="Message"/>
        /// </summary>
        /// <param name="message">The message to visit</param>
        /// <returns>The answer for the message</returns>
        TAnswer VisitMessage(Message message);

        /// <summary>
        /// Visits a <see cref="MessagePart"/>
        /// </summary>
        /// <param name="messagePart">The message part to visit</param>
        /// <returns>The answer for the message part</returns>
        TAnswer VisitMessagePart(MessagePart messagePart);
    }

    /// <summary>
    /// A visitor that is passed along a <see cref="Message"/> and its <see cref="MessagePart"/>s.
    /// For each element it visits, it is asked a question and gives an answer.
    /// </summary>
    /// <typeparam name="TQuestion">The type of the question to ask the visitor for each element</typeparam>
    /// <typeparam name="TAnswer">The type of the answers that the visitor returns for each element</typeparam>
    public interface IQuestionAnswerMessageTraverser<TQuestion, TAnswer>
    {
        /// <summary>
        /// Visits a <see cref="Message"/> with a question
        /// </summary>
        /// <param name="message">The message to visit</param>
        /// <param name="question">The question to answer</param>
        /// <returns>The answer for the message</returns>
        TAnswer VisitMessage(Message message, TQuestion question);

        /// <summary>
        /// Visits a <see cref="MessagePart"/> with a question
        /// </summary>
        /// <param name="messagePart">The message part to visit</param>
        /// <param name="question">The question to answer</param>
        /// <returns>The answer for the message part</returns>
        TAnswer VisitMessagePart(MessagePart messagePart, TQuestion question);
    }

}
