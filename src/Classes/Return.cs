/*
 * Shapes the reply to each chat step as the tests read it in JSON. Each entry of answers carries a
 * text, a PDF or an image. question tells the client how to take the next answer: as a list, a
 * text input, a scanner or a file. parameters.status is the step the client sends back as the next
 * Message.Status.
 */
namespace Fraccionamiento.Classes;

/// <summary>
/// The reply of every chat action: the answers to show, the next question and the next Status
/// (-1 ends the flow).
/// </summary>
public class Return
{
    /// <summary>
    /// The tests tell a text answer from a PDF answer by which member is a JSON object. Byte
    /// contents travel base64-encoded.
    /// </summary>
    public List<Message> Answers { get; set; }
    public Entry Question { get; set; }
    public Options Parameters { get; set; }
    public Tools Helper { get; set; }
    public Tooltip Hint { get; set; }

    public class Message
    {
        public _Text Text { get; set; }
        public _Pdf Pdf { get; set; }
        public _Image Image { get; set; }

        public class _Text
        {
            public string Text { get; set; }
        }

        public class _Pdf
        {
            public string FileName { get; set; }
            public byte[] Content { get; set; }
        }

        public class _Image
        {
            public string FileName { get; set; }
            public byte[] Content { get; set; }
        }
    }

    public class Entry
    {
        public _List List { get; set; }
        public _Input Input { get; set; }
        public _Scanner Scanner { get; set; }
        public _File File { get; set; }

        public class _List
        {
            public List<_Options> Options { get; set; }

            public class _Options
            {
                /// <summary>
                /// A chosen option comes back as this Value rather than its Text; the tests confirm
                /// a deletion by sending the first option's Value.
                /// </summary>
                public string Value { get; set; }
                public string Text { get; set; }
                public string SubText { get; set; }
                public string Icon { get; set; }
            }
        }

        public class _Input
        {
            public _Text Text { get; set; }

            public class _Text
            {
                public string Placeholder { get; set; }
                public string Value { get; set; }
            }
        }

        public class _Scanner
        {
            public string Placeholder { get; set; }
        }

        public class _File
        {
            public string Label { get; set; }
            public bool Multiple { get; set; }
        }
    }

    public class Options
    {
        /// <summary>
        /// Posting this value as the next Status continues the flow, and -1 ends it. Returning the
        /// same step asks the same question again, as happens after a duplicate or an unknown
        /// house.
        /// </summary>
        public int Status { get; set; }
    }

    public class Tools
    {
        public List<Toolkit> Toolkits { get; set; }

        public class Toolkit
        {
            public _Text Text { get; set; }
            public _Pdf Pdf { get; set; }

            public class _Text
            {
                public string Text { get; set; }
            }

            public class _Pdf
            {
                public string FileName { get; set; }
                public byte[] Content { get; set; }
            }
        }
    }

    public class Tooltip
    {
        public _Text Text { get; set; }

        public class _Text
        {
            public string Text { get; set; }
        }
    }
}
