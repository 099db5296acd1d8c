/*
 * Wraps the Socket.IO relay connection. The constructor authenticates with the agent token and id,
 * keeps retrying the connection, and maps each relay event name to a typed C# event. Incoming
 * payloads are parsed with Newtonsoft and turned into dictionaries or strings, then handlers are
 * started on the thread pool. Outgoing payloads are serialized camelCase with Newtonsoft and then
 * re-parsed into a System.Text.Json element for the socket library.
 */
using System.Text.Json;
using AlvoVia.Linux.Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using SocketIOClient;

namespace AlvoVia.Linux.Core;

/// <summary>
/// Relay bağlantısı (Socket.IO). Agent dışarı bağlanır; AgentJwt ve AgentId handshake'te (auth) gider.
/// Gelen payload'lar Newtonsoft ile okunur: sayılar long, nesneler JObject olarak gelir.
/// Giden payload'lar camelCase yazılır; sözlük anahtarları (kolon adları) olduğu gibi kalır.
/// </summary>
public sealed class SocketClient
{
    private static readonly JsonSerializerSettings EmitSettings = new()
    {
        ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
    };

    /// <summary>
    /// Leaves strings that look like dates as strings instead of converting them to DateTime.
    /// </summary>
    private static readonly JsonSerializerSettings ReadSettings = new() { DateParseHandling = DateParseHandling.None };

    private readonly SocketIOClient.SocketIO _io;

    public event Action<string>? OnConnect;
    public event Action<string>? OnDisconnect;
    public event Func<Dictionary<string, object>, Task>? OnQueryRequest;
    public event Func<string, Task>? OnQueryCancel;
    public event Func<string, Task>? OnSchemaRequest;
    public event Action? OnAgentDeleted;
    public event Func<string, string, Task>? OnBackupPassphraseSet;
    public event Action<long>? OnBackupCancel;
    public event Func<Dictionary<string, object>, Task>? OnBackupRequest;
    public event Func<Dictionary<string, object?>, Task>? OnWaImageSend;
    public event Func<Dictionary<string, object?>, Task>? OnWaTextSend;
    public event Func<Dictionary<string, object?>, Task>? OnWaDocumentSend;
    public event Func<Dictionary<string, object?>, Task>? OnWaChatListRequest;
    public event Func<Dictionary<string, object?>, Task>? OnWaMyStoriesRequest;
    public event Func<Dictionary<string, object?>, Task>? OnWaDeleteStoryRequest;
    public event Func<Dictionary<string, object?>, Task>? OnWaStatusRequest;
    public event Action<string>? OnUpdateRequired;

    public SocketClient(AgentSettings settings)
    {
        _io = new SocketIOClient.SocketIO(new Uri(settings.RelayUrl), new SocketIOOptions
        {
            Auth = new Dictionary<string, string?> { ["token"] = settings.AgentJwt, ["agentId"] = settings.AgentId },
            ReconnectionAttempts = int.MaxValue,
        });
        _io.OnConnected += (_, _) =>
        {
            Logger.Info($"Relay bağlantısı kuruldu ({settings.RelayUrl})");
            OnConnect?.Invoke(_io.Id);
        };
        _io.OnDisconnected += (_, reason) =>
        {
            Logger.Warn($"Relay bağlantısı koptu: {reason}");
            OnDisconnect?.Invoke(reason);
        };

        // Obj never returns null, so a payload that is not an object reaches these handlers as an
        // empty dictionary.
        On("query_request", d => Fire(OnQueryRequest, Obj(d)!));
        On("query_cancel", d => Fire(OnQueryCancel, Str(d, "queryId")));
        On("schema_request", d => Fire(OnSchemaRequest, Str(d, "profileName")));
        // Handlers with no async work return a completed task so they fit the same wrapper.
        On("agent_deleted", _ => { OnAgentDeleted?.Invoke(); return Task.CompletedTask; });
        On("db_backup_passphrase_set", d =>
            OnBackupPassphraseSet?.Invoke(Str(d, "jobId"), Str(d, "passphrase")) ?? Task.CompletedTask);
        // A run id that does not parse is passed on as 0.
        On("db_backup_cancel", d => { OnBackupCancel?.Invoke(long.TryParse(Str(d, "runId"), out var id) ? id : 0); return Task.CompletedTask; });
        On("db_backup_request", d => Fire(OnBackupRequest, Obj(d)!));
        On("wa_image_send", d => Fire(OnWaImageSend, Obj(d)));
        On("wa_text_send", d => Fire(OnWaTextSend, Obj(d)));
        On("wa_document_send", d => Fire(OnWaDocumentSend, Obj(d)));
        On("wa_chat_list_request", d => Fire(OnWaChatListRequest, Obj(d)));
        On("wa_my_stories_request", d => Fire(OnWaMyStoriesRequest, Obj(d)));
        On("wa_delete_story_request", d => Fire(OnWaDeleteStoryRequest, Obj(d)));
        On("wa_status_request", d => Fire(OnWaStatusRequest, Obj(d)));
        On("update_required", d => { OnUpdateRequired?.Invoke(Str(d, "minVersion")); return Task.CompletedTask; });
    }

    public Task ConnectAsync(CancellationToken ct) => _io.ConnectAsync(ct);

    public Task DisconnectAsync() => _io.DisconnectAsync();

    public async Task EmitAsync(string evt, object payload)
    {
        // Serializing with Newtonsoft first applies the camelCase contract. The Clone below keeps
        // the element usable after the document is disposed.
        var json = JsonConvert.SerializeObject(payload, EmitSettings);
        using var doc = JsonDocument.Parse(json);
        await _io.EmitAsync(evt, new object[] { doc.RootElement.Clone() });
    }

    /// <summary>
    /// Handlers run off the socket's receive loop, so a long query never holds back its own
    /// query_cancel.
    /// </summary>
    private void On(string evt, Func<JToken?, Task> handler)
    {
        _io.On(evt, ctx =>
        {
            Logger.Debug($"relay → {evt}");
            // RawText is the event array with the name first; Skip(1) takes the first argument
            // after the name, or null when there is none.
            var data = JsonConvert.DeserializeObject<JArray>(ctx.RawText, ReadSettings)?.Skip(1).FirstOrDefault();
            // Returning at once frees the receive loop. Exceptions are logged here because nothing
            // awaits this task.
            _ = Task.Run(async () =>
            {
                try { await handler(data); }
                catch (Exception ex) { Logger.Error($"{evt} işlenemedi: {ex.Message}"); }
            });
            return Task.CompletedTask;
        });
    }

    private static Task Fire<T>(Func<T, Task>? handler, T arg) =>
        handler == null
            ? Task.CompletedTask
            : Task.WhenAll(handler.GetInvocationList().Cast<Func<T, Task>>().Select(h => h(arg)));

    /// <summary>
    /// A bare value or null becomes an empty dictionary; inside an object, integers come back as
    /// long and nested objects as JObject.
    /// </summary>
    private static Dictionary<string, object?> Obj(JToken? data) =>
        (data as JObject)?.ToObject<Dictionary<string, object?>>() ?? new Dictionary<string, object?>();

    /// <summary>A bare value is taken as is; an object gives its named field.</summary>
    private static string Str(JToken? data, string key) =>
        (data is JObject o ? o[key] : data)?.ToString() ?? "";
}
