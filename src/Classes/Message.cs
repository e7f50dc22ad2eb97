/*
 * Carries one step of a chat flow from the client. Status is the step being answered, Text is the
 * answer and Chatusername is the conversation. Filter narrows Functions.RetrieveList.
 * Message_Source and Message_CollapseKey make up the push that FireBaseManager.SendAsync_Message
 * writes.
 */
namespace Fraccionamiento.Classes;

/// <summary>
/// The body that the chat client posts to every action: one step of a flow.
/// </summary>
public class Message
{
    /// <summary>
    /// FirebaseDBHelper.AsyncPostMessage assigns this from a shared counter, so AsyncUpdateMessage
    /// can later overwrite the stored entry with the same Id.
    /// </summary>
    public int Id { get; set; }
    public int Status { get; set; }
    public string Text { get; set; }
    public string Username { get; set; }
    public string Chatusername { get; set; }
    public List<_File> UploadesFiles { get; set; }
    /// <summary>
    /// Only entries with Field "General" and a non-empty Value are applied, and each one narrows
    /// the resident list further.
    /// </summary>
    public List<Filters> Filter { get; set; }
    public _Session Session { get; set; }
    public string Message_CollapseKey { get; set; }
    public bool Message_Sended { get; set; }
    public _Message_Source Message_Source { get; set; }

    public class _File
    {
        public string FileName { get; set; }
        public byte[] Content { get; set; }
    }

    public class Filters
    {
        public string Field { get; set; }
        public string Value { get; set; }
    }

    public class _Session
    {
        public string URIEndpoint { get; set; }
    }

    public class _Message_Source
    {
        public DateTime expediteTime { get; set; }
        public string Message { get; set; }
        public string Message_Tittle { get; set; }
        public _aditionalInfo aditionalInfo { get; set; }

        public class _aditionalInfo
        {
            public string Clase { get; set; }
            public string numero_Caseta { get; set; }
            public string numero_Casa { get; set; }
            public string numerocondominio { get; set; }
        }
    }
}
