/*
 * Lists the report e-mails still to be sent to event organisers, one table row per organiser, and
 * drives the manual sending of them. LoadAsync fills _rows from the outbox endpoint, and rows
 * sharing a non-empty Group form one joint event whose first unsent row carries the send actions.
 * OpenMailAsync picks To and Cc addresses per organiser, builds a subject plus a plain and an HTML
 * body, opens a Gmail compose window through JavaScript and saves each organiser's addresses.
 * Saving contacts, marking sent, skipping and opting out all post to the same send endpoint with
 * different flags, then patch the row objects in place so the table re-renders without a reload.
 * Confirmations go through Ask, whose TaskCompletionSource is completed by the dialog at the end
 * of the render tree, and the static Refresh event lets RefreshSoon reload every live instance.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using CyvaNia.Shared;

namespace CyvaNiaBlazorClient.Components;

/// <summary>
/// Blazor component whose only copy of the outbox between loads is _rows. Every action mutates
/// those row objects directly, so what the table shows can run ahead of the server until the next
/// LoadAsync replaces the list.
/// </summary>
public class EventOutbox : ComponentBase, IDisposable
{
    /// <summary>A report chosen in the list: RecId is its event's recordings group, Icao picks which
    /// of the event's arrivals.</summary>
    public record ReportPick(string RecId, string Icao);

    [Inject] private HttpClient Http { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;
    /// <summary>
    /// Raised after every load with the row count, including 0 when the request failed or returned
    /// nothing.
    /// </summary>
    [Parameter] public EventCallback<int> OnCount { get; set; }
    /// <summary>
    /// Raised after a report link has opened its page, carrying the row's Group and the clicked
    /// report's ICAO.
    /// </summary>
    [Parameter] public EventCallback<ReportPick> OnReportPicked { get; set; }

    /// <summary>
    /// Opens the report page in a new browser tab through window.open, then notifies the parent.
    /// Both path segments are escaped, so a Group or ICAO containing slashes or spaces still stays
    /// a single segment each.
    /// </summary>
    private async Task PickReportAsync(EventOutboxRow r, EventOutboxReport p)
    {
        await JS.InvokeVoidAsync("open", "api/Events/recordings/" + Uri.EscapeDataString(r.Group)
            + "/report/" + Uri.EscapeDataString(p.Icao), "_blank");
        await OnReportPicked.InvokeAsync(new ReportPick(r.Group, p.Icao));
    }

    /// <summary>
    /// Replaced whole by LoadAsync. Leads and FirstOfGroup compare rows with ReferenceEquals, so
    /// they only give true for objects taken from this list.
    /// </summary>
    private List<EventOutboxRow> _rows = new();
    private readonly HashSet<EventOutboxRow> _editingSite = new(); // rows showing their website as a text field
    /// <summary>
    /// Texts of the single confirmation dialog; Ask overwrites all four before each question, so
    /// the defaults only show if the dialog opens without Ask.
    /// </summary>
    private string _askTitle = "", _askText = "", _askYes = "Yes", _askNo = "Cancel";
    private readonly DialogOptions _askOptions = new() { MaxWidth = MaxWidth.Small, FullWidth = true,
        CloseOnEscapeKey = true };
    /// <summary>
    /// Whether the dialog is shown; set by Ask, cleared by Answer.
    /// </summary>
    private bool _askOpen;
    /// <summary>
    /// Result of the question now on screen, awaited by the handler that called Ask; null when
    /// nothing is pending.
    /// </summary>
    private TaskCompletionSource<bool>? _askAnswer;
    /// <summary>
    /// Disables the action buttons while a post is in flight; SaveContactAsync, OptOutAsync and
    /// MarkAsync set it and clear it in finally, so a failure still re-enables the buttons.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Result of the JavaScript call in the most recent OpenMailAsync, whichever row it was for;
    /// MarkAsync forwards it as GifPasted.
    /// </summary>
    private bool _gifPasted;
    /// <summary>
    /// Rows whose mail was opened in this session; only rows found here render the Mark sent
    /// button. LoadAsync does not clear it.
    /// </summary>
    private readonly HashSet<EventOutboxRow> _opened = new();
    /// <summary>
    /// Contact keys in ContactOf form opted out in this session, so their greyed rows read No
    /// reports instead of Done.
    /// </summary>
    private readonly HashSet<string> _optedOut = new();
    /// <summary>
    /// Message builds the Portuguese date from this table rather than from a culture format; it is
    /// indexed by Month - 1, so month 3 maps to index 2, "mar".
    /// </summary>
    private static readonly string[] MesesPt = { "jan", "fev", "mar", "abr", "mai", "jun", "jul", "ago", "set", "out", "nov", "dez" };

    private static string SiteLabel(string url) =>
        Regex.Replace(url.Trim(), "^https?://(www\\.)?", "", RegexOptions.IgnoreCase).TrimEnd('/');

    /// <summary>
    /// Reloads every live instance now, then again after 100 and after 160 seconds. The delayed
    /// calls run as task continuations outside the render context, which is why OnRefresh goes
    /// through InvokeAsync. Nothing cancels them; if no instance is subscribed by then, Refresh is
    /// null and the ?. call does nothing.
    /// </summary>
    public static void RefreshSoon()
    {
        Refresh?.Invoke();
        Task.Delay(TimeSpan.FromSeconds(100)).ContinueWith(_ => Refresh?.Invoke());
        Task.Delay(TimeSpan.FromSeconds(160)).ContinueWith(_ => Refresh?.Invoke());
    }

    /// <summary>
    /// Static, so one event is shared by all instances. Each instance subscribes in
    /// OnInitializedAsync and must unsubscribe in Dispose, or the static delegate would keep a
    /// disposed component reachable and still reloading.
    /// </summary>
    private static event Action? Refresh;

    /// <summary>
    /// Fire-and-forget reload. InvokeAsync runs it on the component's dispatcher, and the explicit
    /// StateHasChanged is needed because this path is not a UI event after which Blazor re-renders
    /// by itself.
    /// </summary>
    private void OnRefresh()
    {
        _ = InvokeAsync(async () =>
        {
            await LoadAsync();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Subscribing before the first load means a RefreshSoon raised while that load is awaited
    /// still reaches this instance.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Refresh += OnRefresh;
        await LoadAsync();
    }

    public void Dispose()
    {
        Refresh -= OnRefresh;
    }

    /// <summary>
    /// Any failure, HTTP status or JSON, and a null body all leave an empty list, which hides the
    /// table. OnCount is raised in every case, so the parent's count drops to 0 on error too.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            var rows = await Http.GetFromJsonAsync<List<EventOutboxRow>>("api/Events/outbox");
            _rows = rows ?? new List<EventOutboxRow>();
        }
        catch
        {
            _rows = new List<EventOutboxRow>();
        }
        await OnCount.InvokeAsync(_rows.Count);
    }

    /// <summary>
    /// Relative age of the last mail: null gives "never", under 24 hours gives whole hours with a
    /// floor of 1, otherwise whole days truncated. For example 20 minutes gives "1 h ago", 30 hours
    /// "1 d ago" and 50 hours "2 d ago". A time in the future has negative hours and also shows "1
    /// h ago".
    /// </summary>
    private static string Ago(DateTime? utc)
    {
        if (!utc.HasValue) return "never";
        var age = DateTime.UtcNow - utc.Value;
        if (!(age.TotalHours < 24)) return $"{(int)age.TotalDays} d ago";
        return $"{Math.Max(1, (int)age.TotalHours)} h ago";
    }

    /// <summary>
    /// Selects the Portuguese texts. It is true only for the two exact Network and ContactKey pairs
    /// below, compared case-sensitively; every other row gets English.
    /// </summary>
    private static bool Brazil(EventOutboxRow r) =>
        (r.Network == "VATSIM" && r.ContactKey == "BRZ") || (r.Network == "IVAO" && r.ContactKey == "BR");

    /// <summary>
    /// Mail subject: the event title followed by a Portuguese or English suffix, chosen by Brazil.
    /// </summary>
    private static string Subject(EventOutboxRow r) =>
        Brazil(r) ? r.Title + ": relatório do evento" : r.Title + ": event report";

    /// <summary>
    /// Adds the licence sentence only for rows on the one network tested here, and only while some
    /// organiser of the joint event has never been mailed (LastSentUtc null). MarkAsync stamps
    /// LastSentUtc on the organiser's other rows, so their later events lose the offer.
    /// </summary>
    private bool Offer(EventOutboxRow r) =>
        r.Network == "IVAO" && GroupOf(r).Any(o => !o.LastSentUtc.HasValue);

    /// <summary>
    /// The reports that go into the mail, which are only the published ones. Through ReportsOf, a
    /// row without a Reports list still yields its single fallback report if that report counts as
    /// published.
    /// </summary>
    private static List<EventOutboxReport> InMail(EventOutboxRow r) =>
        ReportsOf(r).Where(p => p.Published).ToList();

    /// <summary>
    /// Count of unpublished reports. It drives the confirmation in OpenMailAsync and the To publish
    /// chip.
    /// </summary>
    private static int ToPublish(EventOutboxRow r) =>
        ReportsOf(r).Count(p => !p.Published);

    /// <summary>
    /// All rows of a joint event, in _rows order, matched by an equal non-empty Group. An empty
    /// Group makes the row a group of its own, so unrelated rows with no Group are never merged.
    /// </summary>
    private List<EventOutboxRow> GroupOf(EventOutboxRow r) =>
        r.Group.Length != 0 ? _rows.Where(o => o.Group == r.Group).ToList() : new List<EventOutboxRow> { r };

    /// <summary>
    /// Members of the group not yet marked sent. OpenMailAsync addresses these rows and
    /// MarkGroupAsync marks them.
    /// </summary>
    private List<EventOutboxRow> ToSend(EventOutboxRow r) =>
        GroupOf(r).Where(o => !o.Sent).ToList();

    /// <summary>
    /// True for the first unsent row of its group, the only row that renders the mail, Mark sent
    /// and Skip buttons. With rows A (sent), B and C in one group, B leads. A row with an empty
    /// Group leads itself while unsent.
    /// </summary>
    private bool Leads(EventOutboxRow r) => ReferenceEquals(ToSend(r).FirstOrDefault(), r);

    /// <summary>
    /// First row of the group in list order, sent or not. Only this row renders the title, report
    /// links, date, event page link and readiness chip; the others show a joint organiser caption.
    /// </summary>
    private bool FirstOfGroup(EventOutboxRow r) => ReferenceEquals(GroupOf(r).FirstOrDefault(), r);

    /// <summary>
    /// The row's reports or, when Reports is empty, one report built from the row's own Icao, File,
    /// Url, Ready, GifUrl and GifOnline. Published and EmailHtml are not set here, so that fallback
    /// keeps the EventOutboxReport defaults, and a new list is built on each call.
    /// </summary>
    private static List<EventOutboxReport> ReportsOf(EventOutboxRow r) =>
        r.Reports.Count > 0
            ? r.Reports
            : new List<EventOutboxReport>
            {
                new EventOutboxReport { Icao = r.Icao, File = r.File, Url = r.Url, Ready = r.Ready, GifUrl = r.GifUrl, GifOnline = r.GifOnline }
            };

    /// <summary>
    /// True when any organiser of the joint event has both Email2 and Email3 non-empty after Clean.
    /// With only one of them, OpenMailAsync puts it in To and sends no Cc, so no Cc note is needed.
    /// </summary>
    private bool TrainingInCc(EventOutboxRow r) =>
        GroupOf(r).Any(o => EventOutboxEmails.Clean(o.Email2).Length > 0 && EventOutboxEmails.Clean(o.Email3).Length > 0);

    /// <summary>
    /// Paragraph explaining the copied training contact, in the language Brazil picks, and only
    /// when TrainingInCc holds. Otherwise it returns an empty string, which Body and BodyHtml test
    /// to leave the paragraph out.
    /// </summary>
    private string CcLine(EventOutboxRow r)
    {
        if (!TrainingInCc(r)) return "";
        if (Brazil(r))
            return "Coloquei o diretor de treinamento em cópia apenas para conhecimento, sem nenhuma ação necessária: os relatórios de eventos são uma pequena parte do CyvaNia, um app feito para treinamento. Ele segue os procedimentos ARINC 424, acompanha o voo inteiro com fases e checklists, e a equipe de treinamento pode colocar os seus SOPs para o app fazer um relatório das ações do piloto.";
        return "I've copied your training director for information only, with nothing needed on their side: event reports are a small part of CyvaNia, an app made for training. It follows ARINC 424 procedures, takes the pilot through every phase of the flight with checklists, and training staff can put in their SOPs for the app to report on the pilot's actions.";
    }

    /// <summary>
    /// Text parts shared by Body and BodyHtml. When TrainingInCc holds, the intro drops its opening
    /// clause that describes the app, because CcLine already describes it. "several" switches to
    /// plural wording when more than one published report goes in. Offer adds the licence sentence
    /// to the closing.
    /// </summary>
    private (string Greeting, string Intro, string Closing, string[] Signature) Message(EventOutboxRow r)
    {
        bool several = InMail(r).Count > 1;
        bool training = TrainingInCc(r);
        if (!Brazil(r))
        {
            string intro = training
                ? "I try to make a report for every event, all over the world. "
                : "As part of improving CyvaNia, an app designed for pilot training, I try to make a report for every event, all over the world. ";
            // The English date uses the "d MMM yyyy" format under the current culture.
            return ("Hello,",
                intro + $"Here {(several ? "are the ones, one per arrival airport," : "is the one")} for {r.Title} ({r.StartUtc:d MMM yyyy}):",
                "Feel free to share them with the pilots who took part. And if one of your events is missing, just tell me and I'll make its report. "
                    + (Offer(r) ? "If anyone on your team would like to try it, just reply and I'll send you 5 licences. " : "")
                    + "If you don't find them useful, just tell me and I'll take you off the list.",
                new[] { "Best regards,", "Paulo Anders", "CyvaNia" });
        }
        string introPt = training
            ? "Procuro fazer o relatório de todos os eventos, no mundo inteiro. "
            : "Como parte da melhoria do CyvaNia, um app voltado para o treinamento de pilotos, procuro fazer o relatório de todos os eventos, no mundo inteiro. ";
        // The Portuguese date is built from Day, the MesesPt entry and Year, so it does not depend
        // on the culture.
        return ("Olá,",
            introPt + $"{(several ? "Seguem os" : "Segue o")} do {r.Title} ({r.StartUtc.Day} {MesesPt[r.StartUtc.Month - 1]} {r.StartUtc.Year}):",
            "Fiquem à vontade para compartilhar com os pilotos que participaram. E se faltar algum evento de vocês, é só me avisar que faço o relatório. "
                + (Offer(r) ? "Se alguém da equipe quiser experimentar, é só responder que envio 5 licenças. " : "")
                + "Se não acharem útil, é só me avisar que tiro vocês da lista.",
            new[] { "Um abraço,", "Paulo Anders", "CyvaNia" });
    }

    /// <summary>
    /// Plain-text body: the greeting, the Cc note followed by a blank line only when there is one,
    /// the intro, one "ICAO: url" line per published report, the closing, then the signature lines.
    /// OpenMailAsync passes it to JavaScript both as is and escaped inside a body query fragment.
    /// </summary>
    private string Body(EventOutboxRow r)
    {
        var m = Message(r);
        string links = string.Join("\n", InMail(r).Select(p => p.Icao + ": " + p.Url));
        string cc = CcLine(r);
        return $"{m.Greeting}\n\n{(cc.Length > 0 ? cc + "\n\n" : "")}{m.Intro}\n{links}\n\n{m.Closing}\n\n{string.Join("\n", m.Signature)}";
    }

    /// <summary>
    /// HTML variant of the body. Every text taken from Message and CcLine is HTML-encoded by E,
    /// while a report's EmailHtml is appended as ready markup without encoding. The closing and
    /// signature get an inline font style, with the signature lines joined by &lt;br&gt;.
    /// </summary>
    private string BodyHtml(EventOutboxRow r)
    {
        string E(string s) => WebUtility.HtmlEncode(s);
        var m = Message(r);
        var sb = new StringBuilder();
        string cc = CcLine(r);
        sb.Append($"<p>{E(m.Greeting)}</p>{(cc.Length > 0 ? "<p>" + E(cc) + "</p>" : "")}<p>{E(m.Intro)}</p>");
        var reports = InMail(r);
        for (int i = 0; i < reports.Count; i++)
        {
            var p = reports[i];
            // A report with prepared EmailHtml is inserted whole. The rule line goes before every
            // such block except at index 0, so two prepared reports get one separator between
            // them.
            if (p.EmailHtml.Length > 0)
            {
                if (i > 0) sb.Append("<hr style=\"border:0;border-top:1px solid #d5dae2;margin:24px 0\">");
                sb.Append(p.EmailHtml);
            }
            else
            {
                // Fallback for a report without EmailHtml: the bold ICAO with its URL as both href
                // and link text, plus the GIF image only when it is online and has a URL.
                sb.Append($"<p><b>{E(p.Icao)}</b>: <a href=\"{E(p.Url)}\">{E(p.Url)}</a></p>");
                if (p.GifOnline && p.GifUrl.Length > 0)
                    sb.Append($"<p><img src=\"{E(p.GifUrl)}\" alt=\"{E(r.Title + " " + p.Icao)}\" style=\"max-width:100%\"></p>");
            }
        }
        string style = "font-family:'IBM Plex Sans','Segoe UI',Arial,sans-serif;font-size:15px;line-height:1.5;color:#16233b";
        sb.Append($"<p style=\"{style}\">{E(m.Closing)}</p><p style=\"{style}\">{string.Join("<br>", m.Signature.Select(E))}</p>");
        return sb.ToString();
    }

    /// <summary>
    /// Works on ToSend(r), the unsent organisers of the joint event, but takes the reports, texts
    /// and GIF state from r itself. It refuses when r has no published report, asks before leaving
    /// unpublished ones out, resolves addresses per organiser, opens Gmail and saves each
    /// organiser's addresses. The rows are not marked sent here; that waits for the Mark sent
    /// button, which appears once the rows are in _opened.
    /// </summary>
    private async Task OpenMailAsync(EventOutboxRow r)
    {
        var group = ToSend(r);
        if (InMail(r).Count == 0)
        {
            Snackbar.Add("Not published yet: Moving Map, Event report - capture the view from above, then For publishing.", Severity.Warning);
            return;
        }
        // The user may go on without unpublished reports. They are already outside InMail, and
        // MarkAsync later posts only InMail files, so only the published files are reported as
        // sent.
        if (ToPublish(r) > 0)
        {
            string missing = string.Join(", ", ReportsOf(r).Where(p => !p.Published).Select(p => p.Icao));
            // "many" switches the question between singular and plural wording when more than one
            // report is missing.
            bool many = ToPublish(r) > 1;
            if (!await Ask("Not all published",
                    $"{missing} not published yet. Send the e-mail without {(many ? "them" : "it")}? (Published later, {(many ? "they go" : "it goes")} in an e-mail of {(many ? "their" : "its")} own.)",
                    "Send without", "Wait"))
                return;
        }
        var tos = new List<string>();
        var ccs = new List<string>();
        var noMail = new List<EventOutboxRow>();
        foreach (var o in group)
        {
            o.Email1 = EventOutboxEmails.Clean(o.Email1);
            o.Email2 = EventOutboxEmails.Clean(o.Email2);
            o.Email3 = EventOutboxEmails.Clean(o.Email3);
            string events = JoinAddresses(o.Email2);
            string training = JoinAddresses(o.Email3);
            if (events.Length == 0)
            {
                events = training;
                training = "";
            }
            if (events.Length == 0) events = JoinAddresses(o.Email1);
            // Only an organiser with none of the three addresses lands in noMail.
            if (events.Length == 0)
            {
                noMail.Add(o);
            }
            else
            {
                tos.Add(events);
                if (training.Length > 0) ccs.Add(training);
            }
        }
        // If no organiser has an address the mail cannot be opened. If some do, the user may send
        // to those only, and the rows without an address are dropped from group, so they are
        // neither saved nor marked opened.
        if (noMail.Count > 0)
        {
            string names = string.Join(", ", noMail.Select(o => o.Division));
            if (tos.Count == 0)
            {
                Snackbar.Add("Type " + names + "'s e-mail first.", Severity.Warning);
                return;
            }
            if (!await Ask("No e-mail", names + " " + (noMail.Count > 1 ? "have" : "has") + " no e-mail. Send to the other organisers only?",
                    "Send to the others", "Cancel"))
                return;
            group = group.Except(noMail).ToList();
        }
        string to = JoinAddresses(tos.ToArray());
        string[] toList = to.Split(',');
        string cc = string.Join(",", JoinAddresses(ccs.ToArray()).Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Where(x => !toList.Contains(x, StringComparer.OrdinalIgnoreCase)));
        // Gmail compose URL with every value escaped; &cc is appended only when non-empty, and the
        // body is not part of this URL but handed to JavaScript separately.
        string url = "https://mail.google.com/mail/?view=cm&fs=1&to=" + Uri.EscapeDataString(to)
            + (cc.Length > 0 ? "&cc=" + Uri.EscapeDataString(cc) : "")
            + "&su=" + Uri.EscapeDataString(Subject(r));
        // The JavaScript helper receives the URL, the HTML body, the plain body and a ready &body=
        // fragment. Its boolean result selects the hint shown below and is kept in _gifPasted for
        // MarkAsync.
        bool pasted = await JS.InvokeAsync<bool>("sfmOpenMailWithBody", url, BodyHtml(r), Body(r), "&body=" + Uri.EscapeDataString(Body(r)));
        _gifPasted = pasted;
        // Addresses are saved one organiser at a time with SaveOnly. A failure only shows a
        // warning and does not stop the loop or the rest of this method.
        for (int i = 0; i < group.Count; i++)
            await KeepContactAsync(group[i]);
        // Marking the rows opened is what makes the lead row render its Mark sent button on the
        // next render.
        foreach (var o in group)
            _opened.Add(o);
        // The hint depends on the JavaScript result, on r.GifOnline and on whether every published
        // report has ProfileOnline; the snackbar stays for 10000 ms, ten seconds.
        bool profiles = InMail(r).All(p => p.ProfileOnline);
        string how = !pasted
            ? "Gmail opened with the text (the clipboard was refused: the report's address is not a link, no images)."
            : r.GifOnline && profiles
                ? "Gmail opened: click in the body and press Ctrl+V - the message, the report's text, the GIF and the profile."
                : r.GifOnline
                    ? "Gmail opened: Ctrl+V in the body - the message, the report's text and the GIF. The profile image is not on the site yet (open the list again in a minute or two for it)."
                    : "Gmail opened: Ctrl+V in the body for the message. The images are not on the site yet (For publishing).";
        Snackbar.Add(how + " Once it is sent, click ✓ (Mark sent) on the row.", Severity.Info,
            o => o.VisibleStateDuration = 10000);
    }

    /// <summary>
    /// Shows the confirmation dialog and returns a task that the caller awaits until Answer
    /// completes it. A question still pending is answered false first, so its caller returns
    /// instead of waiting forever. StateHasChanged renders the dialog at once.
    /// </summary>
    private Task<bool> Ask(string title, string text, string yesText, string noText)
    {
        _askAnswer?.TrySetResult(false);
        _askTitle = title;
        _askText = text;
        _askYes = yesText;
        _askNo = noText;
        _askAnswer = new TaskCompletionSource<bool>();
        _askOpen = true;
        StateHasChanged();
        return _askAnswer.Task;
    }

    /// <summary>
    /// Called by both buttons and by the dialog closing (VisibleChanged false), so Escape counts as
    /// no. It clears _askAnswer so a later Ask finds nothing pending.
    /// </summary>
    private void Answer(bool yes)
    {
        _askOpen = false;
        _askAnswer?.TrySetResult(yes);
        _askAnswer = null;
        StateHasChanged();
    }

    /// <summary>
    /// Marks every unsent organiser of the joint event as sent, posting only the published files.
    /// </summary>
    private Task MarkSentAsync(EventOutboxRow r) => MarkGroupAsync(r, false);

    /// <summary>
    /// Saves one row's addresses and website with SaveOnly, without touching _busy or other rows.
    /// Errors become warnings that carry the response text or the exception message.
    /// </summary>
    private async Task KeepContactAsync(EventOutboxRow r)
    {
        try
        {
            var res = await Http.PostAsJsonAsync("api/Events/outbox/send", new EventOutboxSend
            {
                File = r.File, Network = r.Network, ContactKey = r.ContactKey, Division = r.Division, Website = r.Website,
                Email1 = r.Email1, Email2 = r.Email2, Email3 = r.Email3, Title = r.Title, SaveOnly = true
            });
            if (!res.IsSuccessStatusCode)
                Snackbar.Add(r.Division + ": addresses not kept: " + await res.Content.ReadAsStringAsync(), Severity.Warning);
        }
        catch (Exception ex)
        {
            Snackbar.Add(r.Division + ": addresses not kept: " + ex.Message, Severity.Warning);
        }
    }

    /// <summary>
    /// Like MarkSentAsync but with skip, which posts every report file and leaves same-contact rows
    /// unchanged.
    /// </summary>
    private Task SkipAsync(EventOutboxRow r) => MarkGroupAsync(r, true);

    /// <summary>
    /// Save button of a row. It cleans the three addresses in place and posts them with SaveOnly.
    /// On success it copies the addresses and website onto every other row with the same Network
    /// and ContactKey, so that organiser's rows for other events show the saved values without a
    /// reload.
    /// </summary>
    private async Task SaveContactAsync(EventOutboxRow r)
    {
        r.Email1 = EventOutboxEmails.Clean(r.Email1);
        r.Email2 = EventOutboxEmails.Clean(r.Email2);
        r.Email3 = EventOutboxEmails.Clean(r.Email3);
        _busy = true;
        try
        {
            var res = await Http.PostAsJsonAsync("api/Events/outbox/send", new EventOutboxSend
            {
                File = r.File, Network = r.Network, ContactKey = r.ContactKey, Division = r.Division, Website = r.Website,
                Email1 = r.Email1, Email2 = r.Email2, Email3 = r.Email3, Title = r.Title, SaveOnly = true
            });
            if (res.IsSuccessStatusCode)
            {
                foreach (var same in _rows.Where(o => !ReferenceEquals(o, r) && o.Network == r.Network && o.ContactKey == r.ContactKey))
                {
                    same.Email1 = r.Email1;
                    same.Email2 = r.Email2;
                    same.Email3 = r.Email3;
                    same.Website = r.Website;
                }
                Snackbar.Add(r.Division + ": contacts kept.", Severity.Success);
                return;
            }
            Snackbar.Add("Not kept: " + await res.Content.ReadAsStringAsync(), Severity.Error);
        }
        catch (Exception ex)
        {
            Snackbar.Add("Not kept: " + ex.Message, Severity.Error);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Posts each unsent group member in turn, from a ToSend snapshot taken before the loop. Every
    /// call after the first is quiet, so a joint event shows one success message. A failure for one
    /// member shows an error, but the loop goes on with the rest.
    /// </summary>
    private async Task MarkGroupAsync(EventOutboxRow r, bool skip)
    {
        var group = ToSend(r);
        for (int i = 0; i < group.Count; i++)
            await MarkAsync(group[i], skip, i > 0);
    }

    /// <summary>
    /// Key of an organiser across rows, in the form "Network:ContactKey". OptOutAsync and the Done
    /// / No reports label use it.
    /// </summary>
    private static string ContactOf(EventOutboxRow r) => r.Network + ":" + r.ContactKey;

    /// <summary>
    /// After confirmation, posts OptOut with every report file of the row. On success it records
    /// the contact in _optedOut and marks every row of that contact Sent, so its rows for other
    /// events also grey out.
    /// </summary>
    private async Task OptOutAsync(EventOutboxRow r)
    {
        if (!await Ask("No reports", r.Division + " does not want the reports? None of its reports will be offered again (kept in Azure).",
                "Yes, no more reports", "Cancel"))
            return;
        _busy = true;
        try
        {
            var res = await Http.PostAsJsonAsync("api/Events/outbox/send", new EventOutboxSend
            {
                File = r.File, Files = ReportsOf(r).Select(p => p.File).ToList(), Network = r.Network, ContactKey = r.ContactKey,
                Division = r.Division, Website = r.Website, Email1 = r.Email1, Email2 = r.Email2, Email3 = r.Email3,
                Title = r.Title, OptOut = true
            });
            if (res.IsSuccessStatusCode)
            {
                _optedOut.Add(ContactOf(r));
                foreach (var same in _rows.Where(o => ContactOf(o) == ContactOf(r)))
                    same.Sent = true;
                Snackbar.Add(r.Division + ": no more reports.", Severity.Info);
                return;
            }
            Snackbar.Add("Not kept: " + await res.Content.ReadAsStringAsync(), Severity.Error);
        }
        catch (Exception ex)
        {
            Snackbar.Add("Not kept: " + ex.Message, Severity.Error);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Posts one row as sent or skipped. Skip sends every report file, while sending sends only the
    /// published ones. GifPasted is true only when sending, when the last OpenMailAsync got true
    /// back, and when this row's GIF is online. On success the row becomes Sent; when sending, the
    /// organiser's other rows take its addresses, website and LastEvent, with LastSentUtc set to
    /// now, which updates their Last mail column and can turn Offer off.
    /// </summary>
    private async Task MarkAsync(EventOutboxRow r, bool skip, bool quiet = false)
    {
        _busy = true;
        try
        {
            var res = await Http.PostAsJsonAsync("api/Events/outbox/send", new EventOutboxSend
            {
                File = r.File, Files = (skip ? ReportsOf(r) : InMail(r)).Select(p => p.File).ToList(), Network = r.Network,
                ContactKey = r.ContactKey, Division = r.Division, Website = r.Website, Email1 = r.Email1, Email2 = r.Email2,
                Email3 = r.Email3, Title = r.Title, Skip = skip, GifPasted = !skip && _gifPasted && r.GifOnline, NoExplorer = true
            });
            if (res.IsSuccessStatusCode)
            {
                r.Sent = true;
                if (!skip)
                {
                    foreach (var same in _rows.Where(o => !ReferenceEquals(o, r) && o.Network == r.Network && o.ContactKey == r.ContactKey))
                    {
                        same.Email1 = r.Email1;
                        same.Email2 = r.Email2;
                        same.Email3 = r.Email3;
                        same.Website = r.Website;
                        same.LastSentUtc = DateTime.UtcNow;
                        same.LastEvent = r.Title;
                    }
                    if (!quiet) Snackbar.Add(r.Title + ": marked sent.", Severity.Success);
                }
            }
            else
            {
                Snackbar.Add("Not kept: " + await res.Content.ReadAsStringAsync(), Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add("Not kept: " + ex.Message, Severity.Error);
        }
        finally
        {
            _busy = false;
        }
    }

    internal static string JoinAddresses(params string[] lists) =>
        string.Join(",", lists
            .SelectMany(e => EventOutboxEmails.Clean(e).Split(", ", StringSplitOptions.RemoveEmptyEntries))
            .Distinct(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Renders the outbox table only when there are rows; the confirmation dialog below is rendered
    /// in every case.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (_rows.Count > 0)
        {
        // The opt-out icon stays grey and turns to the theme's error colour on hover.
        __builder.AddMarkupContent(0, "<style>\n        .sfm-optout { color: rgba(0,0,0,0.38); }\n        .sfm-optout:hover { color: var(--mud-palette-error); }\n    </style>\n    ");
        __builder.OpenElement(1, "div");
        __builder.AddAttribute(2, "class", "mb-2");
        __builder.AddAttribute(3, "style", "max-height: 280px; overflow-y: auto;");
        __builder.OpenComponent<MudBlazor.MudSimpleTable>(4);
        __builder.AddComponentParameter(5, "Dense", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
        __builder.AddComponentParameter(6, "Hover", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
        __builder.AddComponentParameter(7, "Bordered", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
        __builder.AddComponentParameter(8, "Style", (object)"font-size: 0.8rem; table-layout: fixed; width: 100%;");
        __builder.AddAttribute(9, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            // Nine column widths summing to 100%, matched by nine header cells and nine cells per
            // row; the fixed table layout keeps these widths whatever the content.
            __builder2.AddMarkupContent(10, "<colgroup><col style=\"width: 19%\"><col style=\"width: 6%\"><col style=\"width: 11%\">\n                <col style=\"width: 13%\"><col style=\"width: 13%\"><col style=\"width: 13%\">\n                <col style=\"width: 7%\"><col style=\"width: 5%\"><col style=\"width: 13%\"></colgroup>\n            ");
            __builder2.AddMarkupContent(11, "<thead><tr><th>Event</th>\n                    <th>Event page</th>\n                    <th>Division</th>\n                    <th>Director</th>\n                    <th>Events (To)</th>\n                    <th>Training (Cc)</th>\n                    <th>Ready</th>\n                    <th>Last mail</th>\n                    <th></th></tr></thead>\n            ");
            __builder2.OpenElement(12, "tbody");
            foreach (var r in _rows)
            {
                __builder2.OpenElement(13, "tr");
                // Sent rows, whether marked, skipped or opted out, are dimmed to 45% opacity.
                __builder2.AddAttribute(14, "style", r.Sent ? "opacity: 0.45;" : "");
                __builder2.OpenElement(15, "td");
#pragma warning disable ASP0006
                // Later organisers of a joint event show only a caption; the event details sit on
                // the group's first row.
                if (!FirstOfGroup(r)) {
#pragma warning restore ASP0006
                    __builder2.OpenElement(16, "div");
                    __builder2.AddAttribute(17, "title", "Joint organiser of " + r.Title + ": in the same e-mail (envelope of the row above)");
                    __builder2.AddAttribute(18, "style", "white-space: nowrap; overflow: hidden; text-overflow: ellipsis;");
                    __builder2.OpenComponent<MudBlazor.MudText>(19);
                    __builder2.AddComponentParameter(20, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.caption));
                    __builder2.AddComponentParameter(21, "Inline", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    __builder2.AddAttribute(22, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddMarkupContent(23, "↳ joint organiser");
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                }
                else
                {
                    __builder2.OpenElement(24, "div");
                    __builder2.AddAttribute(25, "title", (string?)$"{r.Network} {r.Title} · {r.Icao} · {r.StartUtc:d MMM} - click: the report on the site");
                    __builder2.AddAttribute(26, "style", "white-space: nowrap; overflow: hidden; text-overflow: ellipsis;");
#pragma warning disable ASP0006
                    // The title links to r.Url only when at least one report is published;
                    // otherwise it is plain text.
                    if (InMail(r).Count > 0) {
#pragma warning restore ASP0006
                        __builder2.OpenComponent<MudBlazor.MudLink>(27);
                        __builder2.AddComponentParameter(28, "Href", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(r.Url));
                        __builder2.AddComponentParameter(29, "Target", (object)"_blank");
                        __builder2.AddComponentParameter(30, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.caption));
                        __builder2.AddAttribute(31, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
#pragma warning disable ASP0006
                            __builder3.AddContent(32, r.Network);
#pragma warning restore ASP0006
                            __builder3.AddContent(33, " ");
                            __builder3.AddContent(34, r.Title);
                        }
                        ));
                        __builder2.CloseComponent();
                    }
                    else
                    {
                        __builder2.OpenComponent<MudBlazor.MudText>(35);
                        __builder2.AddComponentParameter(36, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.caption));
                        __builder2.AddComponentParameter(37, "Inline", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                        __builder2.AddAttribute(38, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
#pragma warning disable ASP0006
                            __builder3.AddContent(39, r.Network);
#pragma warning restore ASP0006
                            __builder3.AddContent(40, " ");
                            __builder3.AddContent(41, r.Title);
                        }
                        ));
                        __builder2.CloseComponent();
                    }
                    // One link per entry in r.Reports, not the ReportsOf fallback, so a row
                    // without a Reports list shows no ICAO links. Clicking one calls
                    // PickReportAsync.
                    foreach (var p in r.Reports)
                    {
                        __builder2.OpenComponent<MudBlazor.MudText>(42);
                        __builder2.AddComponentParameter(43, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.caption));
                        __builder2.AddComponentParameter(44, "Inline", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                        __builder2.AddAttribute(45, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                            __builder3.AddMarkupContent(46, " · ");
                        }
                        ));
                        __builder2.CloseComponent();
                        __builder2.OpenComponent<MudBlazor.MudLink>(47);
                        __builder2.AddComponentParameter(48, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, () => PickReportAsync(r, p))));
                        __builder2.AddComponentParameter(49, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.caption));
                        __builder2.AddComponentParameter(50, "Style", (object)"font-weight:600; cursor:pointer");
                        __builder2.AddComponentParameter(51, "title", (object?)$"The {p.Icao} report on this PC{(p.Published ? "" : " (not published yet)")}; its event goes in the Event report selector (top drawer)");
                        __builder2.AddAttribute(52, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
#pragma warning disable ASP0006
                            __builder3.AddContent(53, p.Icao);
#pragma warning restore ASP0006
                        }
                        ));
                        __builder2.CloseComponent();
                    }
                    __builder2.OpenComponent<MudBlazor.MudText>(54);
                    __builder2.AddComponentParameter(55, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.caption));
                    __builder2.AddComponentParameter(56, "Inline", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    __builder2.AddAttribute(57, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddMarkupContent(58, " · ");
#pragma warning disable ASP0006
                        __builder3.AddContent(59, r.StartUtc.ToString("d MMM"));
#pragma warning restore ASP0006
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.AddMarkupContent(60, "\n                        ");
                __builder2.OpenElement(61, "td");
#pragma warning disable ASP0006
                // Event page link only on the group's first row, with "-" when that row has no
                // link; other rows leave the cell empty.
                if (FirstOfGroup(r)) {
#pragma warning restore ASP0006
                    if (r.EventLink.Length > 0)
                    {
                        __builder2.OpenComponent<MudBlazor.MudTooltip>(62);
                        __builder2.AddComponentParameter(63, "Text", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(r.EventLink));
                        __builder2.AddAttribute(64, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                            __builder3.OpenComponent<MudBlazor.MudLink>(65);
                            __builder3.AddComponentParameter(66, "Href", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(r.EventLink));
                            __builder3.AddComponentParameter(67, "Target", (object)"_blank");
                            __builder3.AddComponentParameter(68, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.caption));
                            __builder3.AddComponentParameter(69, "Style", (object)"white-space:nowrap");
                            __builder3.AddAttribute(70, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                                __builder4.AddContent(71, "Event page");
                            }
                            ));
                            __builder3.CloseComponent();
                        }
                        ));
                        __builder2.CloseComponent();
                    }
                    else
                    {
                        __builder2.OpenComponent<MudBlazor.MudText>(72);
                        __builder2.AddComponentParameter(73, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.caption));
                        __builder2.AddAttribute(74, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                            __builder3.AddContent(75, "-");
                        }
                        ));
                        __builder2.CloseComponent();
                    }
                }
                __builder2.CloseElement();
                __builder2.AddMarkupContent(76, "\n                        ");
                __builder2.OpenElement(77, "td");
                __builder2.AddAttribute(78, "style", "white-space: nowrap; overflow: hidden; text-overflow: ellipsis;");
#pragma warning disable ASP0006
                // The website cell switches between the edit field and the link through
                // _editingSite. Blur or the check adornment ends editing. Each change is written
                // to r.Website but reaches the server only with the next save, mail, mark or
                // opt-out post.
                if (_editingSite.Contains(r)) {
#pragma warning restore ASP0006
                    __builder2.OpenComponent<MudBlazor.MudTextField<string>>(79);
                    __builder2.AddComponentParameter(80, "Dense", (object)"true");
                    __builder2.AddComponentParameter(81, "Margin", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Margin>(Margin.Dense));
                    __builder2.AddComponentParameter(82, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(Variant.Text));
                    __builder2.AddComponentParameter(83, "AutoFocus", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    __builder2.AddComponentParameter(84, "Placeholder", (object)"https://...");
                    __builder2.AddComponentParameter(85, "Adornment", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Adornment>(Adornment.End));
                    __builder2.AddComponentParameter(86, "AdornmentIcon", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z\"/>"));
                    __builder2.AddComponentParameter(87, "OnAdornmentClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, () => _editingSite.Remove(r))));
                    __builder2.AddComponentParameter(88, "OnBlur", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.FocusEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.FocusEventArgs>((object)this, () => _editingSite.Remove(r))));
                    __builder2.AddComponentParameter(89, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(r.Website));
                    __builder2.AddComponentParameter(90, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => r.Website = __value, r.Website))));
                    __builder2.CloseComponent();
                }
                else
                {
                    __builder2.OpenComponent<MudBlazor.MudTooltip>(91);
                    __builder2.AddComponentParameter(92, "Text", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(r.Division));
                    __builder2.AddAttribute(93, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        // The link text is SiteLabel of the website; without a website the
                        // division name is shown instead, and the tooltip shows the division in
                        // both cases.
                        if (r.Website.Length > 0) {
                            __builder3.OpenComponent<MudBlazor.MudLink>(94);
                            __builder3.AddComponentParameter(95, "Href", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(r.Website));
                            __builder3.AddComponentParameter(96, "Target", (object)"_blank");
                            __builder3.AddComponentParameter(97, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.caption));
                            __builder3.AddAttribute(98, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
#pragma warning disable ASP0006
                                __builder4.AddContent(99, SiteLabel(r.Website));
#pragma warning restore ASP0006
                            }
                            ));
                            __builder3.CloseComponent();
                        }
                        else
                        {
                            __builder3.OpenComponent<MudBlazor.MudText>(100);
                            __builder3.AddComponentParameter(101, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.caption));
                            __builder3.AddAttribute(102, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
#pragma warning disable ASP0006
                                __builder4.AddContent(103, r.Division);
#pragma warning restore ASP0006
                            }
                            ));
                            __builder3.CloseComponent();
                        }
                    }
                    ));
                    __builder2.CloseComponent();
#pragma warning disable ASP0006
                    // The edit button is offered only on unsent rows.
                    if (!r.Sent) {
#pragma warning restore ASP0006
                        __builder2.OpenComponent<MudBlazor.MudTooltip>(104);
                        __builder2.AddComponentParameter(105, "Text", (object)"Change the website (the vACC's, e.g. vatsimspain.es): kept for this organiser");
                        __builder2.AddAttribute(106, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                            __builder3.OpenComponent<MudBlazor.MudIconButton>(107);
                            __builder3.AddComponentParameter(108, "Icon", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>"));
                            __builder3.AddComponentParameter(109, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Size>(Size.Small));
                            __builder3.AddComponentParameter(110, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, () => _editingSite.Add(r))));
                            __builder3.CloseComponent();
                        }
                        ));
                        __builder2.CloseComponent();
                    }
                }
                __builder2.CloseElement();
                __builder2.AddMarkupContent(111, "\n                        ");
                // Director (Email1), Events (Email2) and Training (Email3) are bound to the row
                // and disabled once it is sent; each div's title shows the full value that the
                // narrow field may cut off.
                __builder2.OpenElement(112, "td");
                __builder2.OpenElement(113, "div");
                __builder2.AddAttribute(114, "title", r.Email1);
                __builder2.OpenComponent<MudBlazor.MudTextField<string>>(115);
                __builder2.AddComponentParameter(116, "Dense", (object)"true");
                __builder2.AddComponentParameter(117, "Margin", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Margin>(Margin.Dense));
                __builder2.AddComponentParameter(118, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(Variant.Text));
                __builder2.AddComponentParameter(119, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(r.Sent));
                __builder2.AddComponentParameter(120, "Style", (object)"font-size:0.7rem");
                __builder2.AddComponentParameter(121, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(r.Email1));
                __builder2.AddComponentParameter(122, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => r.Email1 = __value, r.Email1))));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(123, "\n                        ");
                __builder2.OpenElement(124, "td");
                __builder2.OpenElement(125, "div");
                __builder2.AddAttribute(126, "title", r.Email2);
                __builder2.OpenComponent<MudBlazor.MudTextField<string>>(127);
                __builder2.AddComponentParameter(128, "Dense", (object)"true");
                __builder2.AddComponentParameter(129, "Margin", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Margin>(Margin.Dense));
                __builder2.AddComponentParameter(130, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(Variant.Text));
                __builder2.AddComponentParameter(131, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(r.Sent));
                __builder2.AddComponentParameter(132, "Style", (object)"font-size:0.7rem");
                __builder2.AddComponentParameter(133, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(r.Email2));
                __builder2.AddComponentParameter(134, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => r.Email2 = __value, r.Email2))));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(135, "\n                        ");
                __builder2.OpenElement(136, "td");
                __builder2.OpenElement(137, "div");
                __builder2.AddAttribute(138, "title", r.Email3);
                __builder2.OpenComponent<MudBlazor.MudTextField<string>>(139);
                __builder2.AddComponentParameter(140, "Dense", (object)"true");
                __builder2.AddComponentParameter(141, "Margin", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Margin>(Margin.Dense));
                __builder2.AddComponentParameter(142, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(Variant.Text));
                __builder2.AddComponentParameter(143, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(r.Sent));
                __builder2.AddComponentParameter(144, "Style", (object)"font-size:0.7rem");
                __builder2.AddComponentParameter(145, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(r.Email3));
                __builder2.AddComponentParameter(146, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => r.Email3 = __value, r.Email3))));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(147, "\n                        ");
                __builder2.OpenElement(148, "td");
#pragma warning disable ASP0006
                // Readiness chip, on the group's first row only. With 3 reports and 1 unpublished
                // it reads "To publish 1/3". With all published, its colour and text follow the
                // row-level GifOnline and Ready, and "Yes 2/3" counts the reports whose GIF is
                // online.
                if (FirstOfGroup(r)) {
#pragma warning restore ASP0006
                    __builder2.OpenComponent<MudBlazor.MudTooltip>(149);
                    // The tooltip lists each report's state, joined with " · ".
                    __builder2.AddComponentParameter(150, "Text", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(string.Join(" · ", r.Reports.Select(c => c.Icao + ": " + (!c.Published ? "not published (Moving Map, Event report: capture, then For publishing)" : c.GifOnline ? "GIF on the site" : (c.Ready ? "GIF not on the site yet (For publishing)" : "no GIF")))) ?? ""));
                    __builder2.AddAttribute(151, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
#pragma warning disable ASP0006
                        if (ToPublish(r) > 0) {
#pragma warning restore ASP0006
                            __builder3.OpenComponent<MudBlazor.MudChip<string>>(152);
                            __builder3.AddComponentParameter(153, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Nullable<MudBlazor.Size>>(Size.Small));
                            __builder3.AddComponentParameter(154, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Nullable<MudBlazor.Color>>(Color.Info));
                            __builder3.AddAttribute(155, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
#pragma warning disable ASP0006
                                __builder4.AddContent(156, r.Reports.Count > 1 ? $"To publish {ToPublish(r)}/{r.Reports.Count}" : "To publish");
#pragma warning restore ASP0006
                            }
                            ));
                            __builder3.CloseComponent();
                        }
                        else
                        {
                            __builder3.OpenComponent<MudBlazor.MudChip<string>>(157);
                            __builder3.AddComponentParameter(158, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Nullable<MudBlazor.Size>>(Size.Small));
                            __builder3.AddComponentParameter(159, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Nullable<MudBlazor.Color>>((Nullable<MudBlazor.Color>)(r.GifOnline ? Color.Success : (r.Ready ? Color.Warning : Color.Default))));
                            __builder3.AddAttribute(160, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                                global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5 = __builder4;
#pragma warning disable ASP0006
                                __builder5.AddContent(161, r.GifOnline ? (r.Reports.Count <= 1 ? "Yes" : $"Yes {r.Reports.Count(f => f.GifOnline)}/{r.Reports.Count}") : (r.Ready ? "Push site" : "No GIF"));
#pragma warning restore ASP0006
                            }
                            ));
                            __builder3.CloseComponent();
                        }
                    }
                    ));
                    __builder2.CloseComponent();
                }
                __builder2.CloseElement();
                __builder2.AddMarkupContent(162, "\n                        ");
                __builder2.OpenElement(163, "td");
                __builder2.OpenComponent<MudBlazor.MudTooltip>(164);
                // Last mail column: the age from Ago, with the last event mailed to this organiser
                // in the tooltip.
                __builder2.AddComponentParameter(165, "Text", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(r.LastEvent.Length > 0 ? "Last report sent to this organiser: " + r.LastEvent : "Nothing sent to this organiser yet"));
                __builder2.AddAttribute(166, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<MudBlazor.MudText>(167);
                    __builder3.AddComponentParameter(168, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.caption));
                    __builder3.AddAttribute(169, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
#pragma warning disable ASP0006
                        __builder4.AddContent(170, Ago(r.LastSentUtc));
#pragma warning restore ASP0006
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(171, "\n                        ");
                __builder2.OpenElement(172, "td");
                __builder2.AddAttribute(173, "style", "white-space: nowrap;");
#pragma warning disable ASP0006
                // Action cell: a sent row shows only a status word, while an unsent row gets save,
                // then the lead-only buttons, then opt-out.
                if (r.Sent) {
#pragma warning restore ASP0006
                    __builder2.OpenComponent<MudBlazor.MudText>(174);
                    __builder2.AddComponentParameter(175, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.caption));
                    __builder2.AddAttribute(176, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
#pragma warning disable ASP0006
                        __builder3.AddContent(177, _optedOut.Contains(ContactOf(r)) ? "No reports" : "Done");
#pragma warning restore ASP0006
                    }
                    ));
                    __builder2.CloseComponent();
                }
                else
                {
                    __builder2.OpenComponent<MudBlazor.MudTooltip>(178);
                    __builder2.AddComponentParameter(179, "Text", (object)"Keep this organiser's e-mails and website now (nothing sent, the row stays)");
                    __builder2.AddAttribute(180, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.OpenComponent<MudBlazor.MudIconButton>(181);
                        __builder3.AddComponentParameter(182, "Icon", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V7l-4-4zm-5 16c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm3-10H5V5h10v4z\"/>"));
                        __builder3.AddComponentParameter(183, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Size>(Size.Small));
                        __builder3.AddComponentParameter(184, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_busy));
                        __builder3.AddComponentParameter(185, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, () => SaveContactAsync(r))));
                        __builder3.CloseComponent();
                    }
                    ));
                    __builder2.CloseComponent();
#pragma warning disable ASP0006
                    // Mail, Mark sent and Skip appear only on the group's lead row. "joint" (more
                    // than one unsent organiser) switches their tooltips to the joint-event
                    // wording.
                    if (Leads(r))
#pragma warning restore ASP0006
                    {
                        bool joint = ToSend(r).Count > 1;
                        __builder2.OpenComponent<MudBlazor.MudTooltip>(186);
                        __builder2.AddComponentParameter(187, "Text", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(joint ? "Open Gmail with every organiser of this joint event (To: their events, Cc: their training) and the text; the addresses are kept for each one's next report" : "Open Gmail with the addresses and the text; the addresses are kept for this organiser's next report"));
                        __builder2.AddAttribute(188, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                            __builder3.OpenComponent<MudBlazor.MudIconButton>(189);
                            __builder3.AddComponentParameter(190, "Icon", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 4H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V6c0-1.1-.9-2-2-2zm0 4l-8 5-8-5V6l8 5 8-5v2z\"/>"));
                            __builder3.AddComponentParameter(191, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Size>(Size.Small));
                            __builder3.AddComponentParameter(192, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(Color.Primary));
                            // The mail button is disabled while a post runs or when nothing is
                            // published, the same case in which OpenMailAsync itself refuses.
                            __builder3.AddComponentParameter(193, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_busy || InMail(r).Count == 0));
                            __builder3.AddComponentParameter(194, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, () => OpenMailAsync(r))));
                            __builder3.CloseComponent();
                        }
                        ));
                        __builder2.CloseComponent();
#pragma warning disable ASP0006
                        // Mark sent appears only after this row's mail was opened in this session.
                        if (_opened.Contains(r))
#pragma warning restore ASP0006
                        {
                            __builder2.OpenComponent<MudBlazor.MudTooltip>(195);
                            __builder2.AddComponentParameter(196, "Text", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(joint ? "Mark sent: the e-mail went to every organiser of this joint event (the row goes grey, not offered again)" : "Mark sent: the e-mail went (the row goes grey, not offered again)"));
                            __builder2.AddAttribute(197, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                                __builder3.OpenComponent<MudBlazor.MudIconButton>(198);
                                __builder3.AddComponentParameter(199, "Icon", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<g><rect fill=\"none\" height=\"24\" width=\"24\" x=\"0\"/><path d=\"M12,19c0-3.87,3.13-7,7-7c1.08,0,2.09,0.25,3,0.68V6c0-1.1-0.9-2-2-2H4C2.9,4,2,4.9,2,6v12c0,1.1,0.9,2,2,2h8.08 C12.03,19.67,12,19.34,12,19z M4,6l8,5l8-5v2l-8,5L4,8V6z M17.34,22l-3.54-3.54l1.41-1.41l2.12,2.12l4.24-4.24L23,16.34L17.34,22z\"/></g>"));
                                __builder3.AddComponentParameter(200, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Size>(Size.Small));
                                __builder3.AddComponentParameter(201, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(Color.Success));
                                __builder3.AddComponentParameter(202, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_busy));
                                __builder3.AddComponentParameter(203, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, () => MarkSentAsync(r))));
                                __builder3.CloseComponent();
                            }
                            ));
                            __builder2.CloseComponent();
                        }
                        __builder2.OpenComponent<MudBlazor.MudTooltip>(204);
                        __builder2.AddComponentParameter(205, "Text", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(joint ? "Skip: not this one, for all its organisers" : "Skip: not this one (not every event of a division)"));
                        __builder2.AddAttribute(206, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                            __builder3.OpenComponent<MudBlazor.MudIconButton>(207);
                            __builder3.AddComponentParameter(208, "Icon", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 18l8.5-6L6 6v12zM16 6v12h2V6h-2z\"/>"));
                            __builder3.AddComponentParameter(209, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Size>(Size.Small));
                            __builder3.AddComponentParameter(210, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_busy));
                            __builder3.AddComponentParameter(211, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, () => SkipAsync(r))));
                            __builder3.CloseComponent();
                        }
                        ));
                        __builder2.CloseComponent();
                    }
                    // Opt-out is offered on every unsent row, including joint organisers that are
                    // not the lead.
                    __builder2.OpenComponent<MudBlazor.MudTooltip>(212);
                    __builder2.AddComponentParameter(213, "Text", (object)"This division / vACC does not want the reports: none of its reports offered again");
                    __builder2.AddAttribute(214, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.OpenComponent<MudBlazor.MudIconButton>(215);
                        __builder3.AddComponentParameter(216, "Icon", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zM4 12c0-4.42 3.58-8 8-8 1.85 0 3.55.63 4.9 1.69L5.69 16.9C4.63 15.55 4 13.85 4 12zm8 8c-1.85 0-3.55-.63-4.9-1.69L18.31 7.1C19.37 8.45 20 10.15 20 12c0 4.42-3.58 8-8 8z\"/>"));
                        __builder3.AddComponentParameter(217, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Size>(Size.Small));
                        __builder3.AddComponentParameter(218, "Class", (object)"sfm-optout");
                        __builder3.AddComponentParameter(219, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_busy));
                        __builder3.AddComponentParameter(220, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, () => OptOutAsync(r))));
                        __builder3.CloseComponent();
                    }
                    ));
                    __builder2.CloseComponent();
                }
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
        }
        // The confirmation dialog used by Ask; its title, text and button labels come from the
        // _ask fields.
        __builder.OpenComponent<MudBlazor.MudDialog>(221);
        __builder.AddComponentParameter(222, "Visible", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_askOpen));
        // Closing the dialog by Escape or otherwise resolves the pending question as no through
        // Answer(false).
        __builder.AddComponentParameter(223, "VisibleChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<bool>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>((object)this, new Action<bool>((v) => { if (!v) Answer(false); }))));
        __builder.AddComponentParameter(224, "Options", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.DialogOptions>(_askOptions));
        __builder.AddComponentParameter(225, "Class", (object)"fr24-save-dialog");
        __builder.AddAttribute(226, "TitleContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<MudBlazor.MudText>(227);
            __builder2.AddComponentParameter(228, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.h6));
            __builder2.AddAttribute(229, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
#pragma warning disable ASP0006
                __builder3.AddContent(230, _askTitle);
#pragma warning restore ASP0006
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.AddAttribute(231, "DialogContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<MudBlazor.MudText>(232);
            __builder2.AddAttribute(233, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
#pragma warning disable ASP0006
                __builder3.AddContent(234, _askText);
#pragma warning restore ASP0006
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        // Cancel-style button first, answering false, then the filled primary button answering
        // true.
        __builder.AddAttribute(235, "DialogActions", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<MudBlazor.MudButton>(236);
            __builder2.AddComponentParameter(237, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(Variant.Text));
            __builder2.AddComponentParameter(238, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, () => Answer(false))));
            __builder2.AddAttribute(239, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
#pragma warning disable ASP0006
                __builder3.AddContent(240, _askNo);
#pragma warning restore ASP0006
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(241, "\n        ");
            __builder2.OpenComponent<MudBlazor.MudButton>(242);
            __builder2.AddComponentParameter(243, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(Variant.Filled));
            __builder2.AddComponentParameter(244, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(Color.Primary));
            __builder2.AddComponentParameter(245, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, () => Answer(true))));
            __builder2.AddAttribute(246, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
#pragma warning disable ASP0006
                __builder3.AddContent(247, _askYes);
#pragma warning restore ASP0006
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
    }
}
