/*
 * Renders the root chat page and runs a conversation through a chat client from ChatClientFactory.
 * A message from the input or a suggestion is sent only when the Ollama health domain is healthy.
 * It is appended to the history and sent with the shared chat options, and the reply's messages
 * are merged, appended and saved with the session. ChatClientState supplies the configuration,
 * options and Ollama client, and its events and the health service's change event trigger
 * re-renders and toasts through JS interop. Each OnParametersSetAsync starts a fresh session
 * seeded with the system prompt, and a session picked in the sidebar replaces it with a copy of
 * its messages. Model downloads requested from JavaScript run in the background behind a
 * process-wide set of names in progress, and Dispose cancels them and removes the page's handlers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelreRex.Factories;
using BelreRex.Services.Extensions;
using BelreRex.UI.Services;
using BelreRex.UI.Services.Implementation.Database;
using BelreRex.UI.Services.Implementation.Factories;
using BelreRex.UI.Services.Implementation.Models.Chat;
using BelreRex.UI.Services.Models;
using BelreRex.UI.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.AI;
using Microsoft.JSInterop;
using OllamaSharp;
using OllamaSharp.Models;

namespace BelreRex.UI.Pages.Chat;

[Route("/")]
public class Chat : ComponentBase, IDisposable
{
    [Inject] private IChatRepository ChatRepository { get; set; }

    [Inject] private IJSRuntime JSRuntime { get; set; }
    /// <summary>
    /// State and ClientState both request ChatClientState from the container, and the code reads
    /// config, events and the Ollama client through either one.
    /// </summary>
    [Inject] private ChatClientState State { get; set; }
    [Inject] private ChatClientFactory ChatFactory { get; set; }
    [Inject] private IAppHealthService Health { get; set; }
    [Inject] private IDatabaseRegistry DbRegistry { get; set; }
    [Inject] private ChatClientState ClientState { get; set; }
    [Inject] private SemanticSearch Search { get; set; }

    [Inject] private NavigationManager Nav { get; set; }

    private ChatHeader header;

    OllamaImportModal _importModal;
    GlobalSettingsModal _settingsModal;

    private DotNetObjectReference<Chat>? _ref;

    /// <summary>
    /// The session that ChatRepository saves; OnSessionChanged, ResetConversationAsync and
    /// SetupChatState each replace it.
    /// </summary>
    private ChatSession chatSession = new ChatSession();

    /// <summary>
    /// The live history that is sent to the chat client and shown by ChatMessageList; after each
    /// reply it is assigned to chatSession.Messages, so both refer to one list until something
    /// replaces it.
    /// </summary>
    private List<ChatMessage> messages = new();

    Dictionary<string, IDatabase> databaseDict;

    private AppHealthSnapshot _health;

    private EventHandler<AppHealthSnapshot>? _healthHandler;
    private Action<bool, string?>? _loaderHandler;
    private Action<string>? _statusHandler;
    /// <summary>
    /// The token source for the request in flight; a new one is created on each send, and
    /// CancelAnyCurrentResponse and Dispose cancel it.
    /// </summary>
    private CancellationTokenSource? currentResponseCancellation;
    private ChatMessage? currentResponseMessage;
    private ChatResponse? chatResponse;
    private ChatInput? chatInput;
    private ChatSuggestions? chatSuggestions;

    bool showSidebar = false;

    /// <summary>
    /// Read again on every render, so the spinner gives way to the message list on the first
    /// re-render after IngestionFinished turns true, such as one raised by a loader message.
    /// </summary>
    bool isIngesting => !ClientState.IngestionFinished;
    bool isLoading = false;

    OllamaSharp.Models.Model? currentModel;

    /// <summary>
    /// A page-lifetime token for background model pulls started from JavaScript; only Dispose
    /// cancels it.
    /// </summary>
    private readonly CancellationTokenSource cts = new();

    /// <summary>
    /// Sequence numbers are fixed per call site, as the renderer's diffing expects, so the
    /// message-list branch and the spinner branch use distinct numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "BelreRex - Chat")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenComponent<Sidebar>(4);
        builder.AddComponentParameter(5, "CurrentSession", chatSession);
        builder.AddComponentParameter(6, "CurrentSessionChanged",
            EventCallback.Factory.Create<ChatSession>(this, OnSessionChanged));
        builder.AddComponentParameter(7, "OpenSettingsModalRequested",
            EventCallback.Factory.Create(this, OpenSettingsModal));
        builder.CloseComponent();
        builder.AddMarkupContent(8, "\n\n");

        builder.OpenComponent<OllamaImportModal>(9);
        // Reference captures fill the modal, header, suggestion and input fields once rendered;
        // before the first render they are null, which is why the modal openers use ?. and
        // ResetConversationAsync catches failures.
        builder.AddComponentReferenceCapture(10, value => _importModal = (OllamaImportModal)value);
        builder.CloseComponent();
        builder.AddMarkupContent(11, "\n");

        builder.OpenComponent<GlobalSettingsModal>(12);
        builder.AddComponentReferenceCapture(13, value => _settingsModal = (GlobalSettingsModal)value);
        builder.CloseComponent();
        builder.AddMarkupContent(14, "\n");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "id", "chat-container-outer");
        builder.AddAttribute(17, "b-g2z47lq1hc");

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "chat-container-inner");
        builder.AddAttribute(20, "b-g2z47lq1hc");

        builder.OpenComponent<ChatHeader>(21);
        builder.AddComponentParameter(22, "OpenModalRequested",
            EventCallback.Factory.Create(this, OpenImportModal));
        // The non-generic factory takes only parameterless or object-taking delegates, so this
        // binds to the parameterless SwitchModel, which saves the session and rebuilds the chat
        // state.
        builder.AddComponentParameter(23, "OnStateChange",
            EventCallback.Factory.Create(this, SwitchModel));
        builder.AddComponentParameter(24, "OnNewChat",
            EventCallback.Factory.Create(this, ResetConversationAsync));
        builder.AddComponentParameter(25, "OnStateSelected",
            EventCallback.Factory.Create(this, OnStateSelected));
        builder.AddComponentParameter(26, "OnToggleSidebar",
            EventCallback.Factory.Create(this, ToggleSidebar));
        builder.AddComponentParameter(27, "IsSidebarVisible", showSidebar);
        builder.AddComponentReferenceCapture(28, value => header = (ChatHeader)value);
        builder.CloseComponent();

        // During ingestion the spinner replaces the list, but the suggestions and input below stay
        // rendered.
        if (!isIngesting)
        {
            builder.OpenComponent<ChatMessageList>(29);
            builder.AddComponentParameter(30, "Messages", messages);
            builder.AddComponentParameter(31, "ChatResponse", chatResponse);
            builder.AddComponentParameter(32, "InProgressMessage", currentResponseMessage);
            builder.AddComponentParameter(33, "IsLoading", isLoading);
            builder.AddAttribute(34, "NoMessagesContent", (RenderFragment)(content =>
            {
                content.OpenElement(35, "div");
                content.AddAttribute(36, "class", "description-text-1");
                content.AddAttribute(37, "b-g2z47lq1hc");
                content.AddContent(38, ClientState.Config.Description);
                content.CloseElement();
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<LoadingSpinner>(39);
            builder.AddComponentParameter(40, "Visible", isIngesting);
            builder.AddComponentParameter(41, "Message", "Ingesting Data...");
            builder.CloseComponent();
        }

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "id", "chat-container");
        builder.AddAttribute(44, "class", "chat-container");
        builder.AddAttribute(45, "b-g2z47lq1hc");

        builder.OpenComponent<ChatSuggestions>(46);
        // Picked suggestions and typed input both go through AddUserMessageAsync.
        builder.AddComponentParameter(47, "OnSelected",
            EventCallback.Factory.Create<ChatMessage>(this, AddUserMessageAsync));
        builder.AddComponentReferenceCapture(48, value => chatSuggestions = (ChatSuggestions)value);
        builder.CloseComponent();
        builder.AddMarkupContent(49, "\n            ");

        builder.OpenComponent<ChatInput>(50);
        builder.AddComponentParameter(51, "OnSend",
            EventCallback.Factory.Create<ChatMessage>(this, AddUserMessageAsync));
        builder.AddComponentReferenceCapture(52, value => chatInput = (ChatInput)value);
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();

        // The same showSidebar flag is passed to the header as IsSidebarVisible, and ToggleSidebar
        // flips it.
        if (showSidebar)
        {
            builder.OpenComponent<ChatOptionsSidebar>(53);
            builder.AddComponentParameter(54, "OnStateChange",
                EventCallback.Factory.Create(this, SwitchModel));
            builder.AddComponentParameter(55, "AssistantConfig", ClientState.Config);
            builder.AddComponentParameter(56, "class", "order-last");
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // The handler ignores its arguments and only re-renders through InvokeAsync, so it can be
        // raised off the renderer's context; the stored delegate lets Dispose unsubscribe it.
        ClientState.OnLoaderMessage += _loaderHandler = (v, m) => { InvokeAsync(StateHasChanged); };
        
    }

    private async Task OnSessionChanged(ChatSession session)
    {
        // Cancelling first moves any partial reply into the old history and cancels the old
        // request's source, so that pending await returns through its cancellation branch.
        CancelAnyCurrentResponse();

        chatSession = session;
        // ToList copies the list but not the messages, so appending here does not grow the
        // session's list until the next reply assigns it back; a null list becomes empty.
        messages = chatSession.Messages?.ToList() ?? new List<ChatMessage>();

        await InvokeAsync(StateHasChanged);
    }

    private ChatOptions chatOptions => ClientState.ChatOptions;

    /// <summary>
    /// Resolved on every access from the current config, so a model change in State.Config applies
    /// to the next request; MiniClient does the same for title generation.
    /// </summary>
    IChatClient ChatClient => ChatFactory.Invoke(State.Config.AssistantModel.ModelId);

    IChatClient MiniClient => ChatFactory.Invoke(State.Config.MiniTaskModel.ModelId);

    AssistantConfig CurrentConfig => ClientState.Config;

    private void ToggleSidebar() => showSidebar = !showSidebar;

    protected override async Task OnParametersSetAsync()
    {
        try
        {
            // Runs on every parameter set, including the first after initialization, and starts a
            // fresh session each time; failures are only logged.
            SetupChatState();

            await base.OnParametersSetAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            Console.WriteLine(ex.StackTrace);
        }
    }

    /// <summary>
    /// Blazor runs OnInitialized, then this, then OnParametersSetAsync, so the loader subscription
    /// exists before the model change and the first chat state is built after it.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _health = Health.Snapshot;

        await State.ChangeModelAsync("");

        await InvokeAsync(StateHasChanged);
        
        await base.OnInitializedAsync();
    }

    private async Task AddUserMessageAsync(ChatMessage userMessage)
{
    // Unless the Ollama domain reports Healthy, a toast is shown and the message is not added at
    // all.
    var ollama = Health.Get(HealthDomain.Ollama);
    if (ollama.Level != HealthLevel.Healthy)
    {
        await JSRuntime.InvokeVoidAsync("GLOBAL.toastrInterop.error",
            ollama.Error ?? "Ollama not reachable.", "Chat");
        return;
    }

    // An earlier request is cancelled before the new one starts, so its await ends in the
    // cancellation branch below instead of appending its reply.
    CancelAnyCurrentResponse();

    messages.Add(userMessage);
    chatSuggestions?.Clear();
    // chatInput comes from a reference capture, so this relies on the page having rendered.
    await chatInput!.FocusAsync();

    currentResponseCancellation = new CancellationTokenSource();
    var startTime = DateTime.UtcNow;

    isLoading = true;
    // Re-render now so the loading state shows while the reply is awaited.
    await InvokeAsync(StateHasChanged);

    var hydratedMessages = FilterChatMessages(messages);

    // Request the response. A request cancelled through its own source was ended by a newer
    // action or the page's end; a failed one is shown, and the user message stays in the history.
    var cancellation = currentResponseCancellation;
    ChatResponse response;
    try
    {
        response = await ChatClient.GetResponseAsync(hydratedMessages, chatOptions,
            currentResponseCancellation.Token);
    }
    catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
    {
        return;
    }
    catch (Exception ex)
    {
        // No explicit re-render here; the EventCallback that invoked this handler re-renders once
        // the task completes, which also covers the normal end of the method.
        isLoading = false;
        await JSRuntime.InvokeVoidAsync("GLOBAL.toastrInterop.error", ex.Message, "Chat");
        return;
    }

    // Assistant messages' contents accumulate into one segment, a user message flushes the segment
    // first, and any other role is added directly without flushing. For example, [Assistant(call),
    // Tool(result), Assistant(text)] becomes [Tool(result), Assistant(call, text)].
    var cleanMessages = new List<ChatMessage>();
    ChatMessage? assistantSegment = null;

    foreach (var m in response.Messages)
    {
        if (m.Role == ChatRole.Assistant)
        {
            // ensure the segment is created ONCE
            assistantSegment ??= new ChatMessage
            {
                MessageId = Guid.NewGuid().ToString(),
                Role = ChatRole.Assistant
                // Contents will be assigned next
            };

            foreach (var c in m.Contents ?? Enumerable.Empty<AIContent>())
                assistantSegment.Contents.Add(c);
        }
        else if (m.Role == ChatRole.User)
        {
            // flush assistant before forwarding user
            if (assistantSegment is not null)
            {
                cleanMessages.Add(assistantSegment);
                assistantSegment = null;
            }

            // User and other messages are rebuilt with a fresh id and their own list of contents;
            // null contents become an empty list.
            cleanMessages.Add(new ChatMessage
            {
                MessageId = Guid.NewGuid().ToString(),
                Role = m.Role,
                Contents = (m.Contents ?? new List<AIContent>()).ToList() // <-- give it a list
            });
        }
        else
        {
            cleanMessages.Add(new ChatMessage
            {
                MessageId = Guid.NewGuid().ToString(),
                Role = m.Role,
                Contents = (m.Contents ?? new List<AIContent>()).ToList() // <-- give it a list
            });
        }
    }

// push the final segment (after the loop)
    if (assistantSegment is not null)
        cleanMessages.Add(assistantSegment);

// Debug: nice to see the contents, not just the type
    foreach (var mm in cleanMessages)
    {
        // Logs each merged message's role, id and the hash codes of its contents.
        Console.WriteLine($"{mm.Role} {mm.MessageId} contents: {string.Join(",", mm.Contents.Select(c => c.GetHashCode()))}");

        // Ensure every message has a MessageId (robust against null or duplicates)
        if (string.IsNullOrEmpty(mm.MessageId) ||
            messages.Any(x => x.MessageId == mm.MessageId))
        {
            // An empty id, or one already in the history, is replaced by a new Guid, so an
            // appended message never shares an id with an earlier one.
            mm.MessageId = Guid.NewGuid().ToString();
        }

        messages.Add(mm.Clone());
    }

    var endTime = DateTime.UtcNow;

// Add wall time
    var wall = endTime - startTime; // real elapsed (user-perceived)

    // Only when the response carries additional properties are the wall time and a tool_duration
    // added, where tool_duration is wall minus the provider's total_duration parsed from its
    // string form. For example, a wall time of 5.0 s and a total_duration of 00:00:03.2 give 1.8
    // s.
    if (response.AdditionalProperties is not null)
    {
        response.AdditionalProperties.Add("total_duration_all", wall);

        // Add tool latency as: wall − service
        var providerSecs = TimeSpan.Parse(response.AdditionalProperties["total_duration"].ToString());
        var toolSecs     = wall - providerSecs;   // can be negative if timers differ

        response.AdditionalProperties.Add("tool_duration", toolSecs);
    }


    isLoading = false;

// Publish the merged response so UI shows tools + final text properly
    chatSession.Messages = messages;
    chatResponse = response;

    // A title is generated only while DefaultTitle() reports true; SetChatMessageTitle saves by
    // itself, and the session is saved again below.
    if (chatSession.DefaultTitle())
        await SetChatMessageTitle();

    // Optional: smarter suggestions
    chatSuggestions?.Update(messages);

    await ChatRepository.SaveAsync(chatSession);
}
    

    private List<ChatMessage> FilterChatMessages(List<ChatMessage> messagesToFilter)
    {
        // The argument itself is filtered and returned, not a copy, so the caller's list changes
        // too.
        if (!State.Config.PersistThoughtHistory)
            messagesToFilter.RemoveThinkMessages();

        return messagesToFilter;
    }

    private async Task SetChatMessageTitle()
    {
        try
        {
            // First throws when there is no "MiniTask" options entry or no user message; the catch
            // logs this and leaves the title unchanged.
            var opt = ClientState.Config.ModelOptions.First(m => m.Key == "MiniTask").Options;
            var chatMessages = new List<ChatMessage>();
            var promptMessage = $@"Output a maximum three word title for text you receive. Only ever output these words.";
            // The title is built from the first user message in the history, not the latest one.
            var textMessage = messages.First(x => x.Role == ChatRole.User).Text;
            chatMessages.Add(new ChatMessage(ChatRole.System, promptMessage));
            chatMessages.Add(new ChatMessage(ChatRole.User, textMessage));

            // It runs without a cancellation token, so cancelling the chat response does not stop
            // this request.
            var miniClientResponse = await MiniClient.GetResponseAsync(chatMessages, opt, CancellationToken.None);
            // The first assistant message's text, with think tags removed, becomes the title as it
            // stands, with no length check.
            var title = miniClientResponse.Messages
                .First(x => x.Role == ChatRole.Assistant).Text
                .RemoveThinkTags();
            chatSession.Title = title;
            await ChatRepository.SaveAsync(chatSession);
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception e)
        {
            Console.WriteLine("Error Setting Chat Message Title");
            Console.WriteLine(e.Message);
            Console.WriteLine(e.StackTrace);
        }
    }

    private Task SwitchModel(OllamaSharp.Models.Model model)
    {
        currentModel = model; // just UI state
        return Task.CompletedTask;
    }

    private void CancelAnyCurrentResponse()
    {
        // If a response was in progress, we need to move it from the currentResponseMessage into the list of
        // completed messages so we can see how much was generated before it was cancelled
        if (currentResponseMessage is not null)
        {
            messages.Add(currentResponseMessage);
        }

        isLoading = false;
        chatResponse = null;
        // Cancelling this source makes a pending GetResponseAsync in AddUserMessageAsync return
        // through its filtered catch without touching the history.
        currentResponseCancellation?.Cancel();
        currentResponseMessage = null;
    }

    private async Task ResetConversationAsync()
    {
        try
        {
            // The new session is assigned before the cancel, and a partial reply that the cancel
            // moves into messages is cleared with the rest of the history on the next line.
            chatSession = new ChatSession();
            CancelAnyCurrentResponse();
            messages.Clear();
            // The history restarts with only the system prompt, the same seed that SetupChatState
            // uses.
            messages.Add(new(ChatRole.System, State.Config.SystemPrompt));
            chatSuggestions?.Clear();
            chatResponse = null;
            // If focusing fails, for example before chatInput is captured, the catch logs it; the
            // reset steps above have already run.
            await chatInput!.FocusAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            Console.WriteLine(ex.StackTrace);
        }
    }

    void SetupChatState()
    {
        // Copies the registry's entries into a new dictionary on every call.
        databaseDict = DbRegistry.All.ToDictionary(x => x.Key, x => x.Value);

        // A session that holds a conversation is stored as it is: the history restarts in a new
        // session and a new list, so neither the next save nor the reset overwrites it.
        if (chatSession.Messages?.Count > 0)
            chatSession = new ChatSession();
        if (messages.Count > 0)
            messages = new List<ChatMessage>();

        // After the reset above, this condition is always true.
        if (messages.Count == 0)
        {
            messages.Add(new(ChatRole.System, State.Config.SystemPrompt));
        }

        // Writes the configured tools to the console for inspection.
        Console.WriteLine(chatOptions.Tools);
    }

    async Task OnStateSelected()
    {
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // On the first render only, status messages from the shared state start appearing as
            // info toasts; the stored delegate lets Dispose unsubscribe.
            State.OnStatusMessage += _statusHandler = async msg => { await JSRuntime.InvokeVoidAsync("GLOBAL.toastrInterop.info", msg, "Info"); };
            // The reference is created once and handed to GLOBAL.SetOllamaRef below, so JavaScript
            // can call PullModelFromLink.
            _ref ??= DotNetObjectReference.Create(this);
            
            _health = Health.Snapshot; // initial
            
            var o = _health[HealthDomain.Ollama];
   
            // Only the Unhealthy and Healthy levels show a toast, and any other level stays
            // silent; a null Meta leaves the server URL empty in the message.
            if (o.Level == HealthLevel.Unhealthy)
                await JSRuntime.InvokeVoidAsync("GLOBAL.toastrInterop.error", o.Error  ?? "Ollama error", "Ollama");
            else if (o.Level == HealthLevel.Healthy)
                await JSRuntime.InvokeVoidAsync("GLOBAL.toastrInterop.success", 
                    "Connected to Ollama (" + o.Meta?["ServerUrl"] + ")", "Ollama");
        
            // subscribe to later changes (optional)
            _healthHandler = async (_, snap) =>
            {
                // Each later snapshot repeats the first-render toasts and then re-renders through
                // InvokeAsync, so the event may be raised from any thread.
                _health = snap;
                
                var o = snap[HealthDomain.Ollama];
          
                if (o.Level == HealthLevel.Unhealthy)
                    await JSRuntime.InvokeVoidAsync("GLOBAL.toastrInterop.error", o.Error  ?? "Ollama error", "Ollama");
                else if (o.Level == HealthLevel.Healthy)
                    await JSRuntime.InvokeVoidAsync("GLOBAL.toastrInterop.success", 
                        "Connected to Ollama (" + o.Meta?["ServerUrl"] + ")", "Ollama");
                
                await InvokeAsync(StateHasChanged);
            };
            Health.Changed += _healthHandler;
            await JSRuntime.InvokeVoidAsync("GLOBAL.SetOllamaRef", _ref);
        }

        // Runs after every render, not only the first.
        await JSRuntime.InvokeVoidAsync("GLOBAL.HighlightAllPrism");
    }

    void OpenSettingsModal()
    {
        _settingsModal?.Open();
    }

    void OpenImportModal()
    {
        _importModal?.OpenDownloadModal();
    }

    async Task SwitchModel()
    {
        await ChatRepository.SaveAsync(chatSession);


        // OnParametersSetAsync runs SetupChatState, so after saving, the page continues in a new
        // session that holds only the system prompt.
        await OnParametersSetAsync();
        await InvokeAsync(StateHasChanged);
    }
    
    
    async Task<bool> IsInstalledAsync(string model, CancellationToken ct = default)
    {
        // A name without a tag is compared as the latest tag, so "llama3" becomes "llama3:latest";
        // the match against the server's local list ignores case.
        if (!model.Contains(':')) model += ":latest";
    
        var local = await ClientState.OllamaClient.ListLocalModelsAsync(ct);
        return local.Any(m => string.Equals(m.Name, model, StringComparison.OrdinalIgnoreCase));
    }
    
    // Track in-flight pulls (optional)
    static readonly ConcurrentDictionary<string, byte> _pulling = 
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The order of steps is an installed check, then the duplicate-download guard, then the pull;
    /// whatever the outcome, finally removes the guard entry and refreshes the header's model list.
    /// </summary>
    private async Task PullModelAndNotifyAsync(string model, CancellationToken ct)
    {
        if (await IsInstalledAsync(model, ct))
        {
            await JSRuntime.InvokeVoidAsync("GLOBAL.toastrInterop.success", model + " already installed", "Ollama");
            return;
        }

        // _pulling is static, so the guard spans every instance of this page in the process;
        // TryAdd fails while the same name, in any case, is already being pulled.
        if (!_pulling.TryAdd(model, 0))
        {
            await JSRuntime.InvokeVoidAsync("GLOBAL.toastrInterop.info", model + " is already downloading", "Ollama");
            return;
        }

        try
        {
            await JSRuntime.InvokeVoidAsync("GLOBAL.toastrInterop.info", $"Starting download: {model}", "Ollama");

            var req = new PullModelRequest { Model = model };

             // Progress items are discarded; the loop only waits until the stream ends or ct is
             // cancelled.
             await foreach (var _ in ClientState.OllamaClient.PullModelAsync(req).WithCancellation(ct)
                                                .ConfigureAwait(false))
            {
              
            }

            // The installed check is repeated, so a stream that ends without installing the model
            // still gets an error toast.
            if (await IsInstalledAsync(model, ct))
            {
                await JSRuntime.InvokeVoidAsync("GLOBAL.toastrInterop.success", "Download complete: " + model, "Ollama");
            }
            else
            {
                await JSRuntime.InvokeVoidAsync("GLOBAL.toastrInterop.error", "Download finished but not installed: " + model, "Ollama");
            }
        }
        catch (OperationCanceledException)
        {
            // optional: silently cancel
        }
        catch (Exception ex)
        {
            await JSRuntime.InvokeVoidAsync("GLOBAL.toastrInterop.error", $"Failed to download {model}: {ex.Message}", "Ollama");
        }
        finally
        {
            _pulling.TryRemove(model, out _);
            // Let any open modal refresh its installed checkmarks
            await header.RefreshModelsAsync(); // re-queries local models
        }
    }

    /// <summary>
    /// JavaScript calls this through the reference registered after the first render; it returns at
    /// once while the pull runs on the thread pool under cts, which Dispose cancels.
    /// </summary>
    [JSInvokable]
    public Task PullModelFromLink(string model)
    {
        _ = Task.Run(() => PullModelAndNotifyAsync(model, cts.Token));
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// The handlers are removed, so the health service and the shared state no longer call into
    /// this disposed component; the page's downloads stop and its reference is released.
    /// </summary>
    public void Dispose()
    {
        currentResponseCancellation?.Cancel();
        // _healthHandler is assigned only after the first render, hence the null check.
        if (_healthHandler is not null)
            Health.Changed -= _healthHandler;
        ClientState.OnLoaderMessage -= _loaderHandler;
        State.OnStatusMessage -= _statusHandler;
        cts.Cancel();
        _ref?.Dispose();
    }
}
