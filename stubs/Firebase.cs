// Stand-in for the Firebase push service (FireBaseManager) and its message store (FirebaseDBHelper),
// which can't be reached here. Only the members Residentes/Reportar_Incidencia calls. A push is written as
// a text file to the folder "Outbox" under the working directory; the store is kept in memory.
using System.Collections.Concurrent;
using Fraccionamiento.Classes;

namespace Fraccionamiento.DB;

public class FireBaseResponse
{
    public bool Success { get; set; }
}

public static class FireBaseManager
{
    public static string Outbox => Path.Combine(Directory.GetCurrentDirectory(), "Outbox");

    /// <summary>Writes the push (title, collapse key, additional info, then the text) to the outbox.</summary>
    public static async Task<FireBaseResponse> SendAsync_Message(Message Message)
    {
        var Source = Message.Message_Source;
        var Info = Source.aditionalInfo;
        Directory.CreateDirectory(Outbox);
        await File.WriteAllTextAsync(Path.Combine(Outbox, $"{DateTime.Now:yyyyMMddHHmmssfff}_{Guid.NewGuid():N}.txt"),
            $"Title: {Source.Message_Tittle}\nCollapseKey: {Message.Message_CollapseKey}\nClase: {Info.Clase}\nnumero_Caseta: {Info.numero_Caseta}\n" +
            $"numero_Casa: {Info.numero_Casa}\nnumerocondominio: {Info.numerocondominio}\n\n{Source.Message}\n");
        return new FireBaseResponse { Success = true };
    }
}

public static class FirebaseDBHelper
{
    public static readonly ConcurrentDictionary<int, Message> Store = new();
    private static int LastId;

    public static void AsyncPostMessage(Message Message)
    {
        Message.Id = Interlocked.Increment(ref LastId);
        Store[Message.Id] = Message;
    }

    public static void AsyncUpdateMessage(Message Message) => Store[Message.Id] = Message;
}
