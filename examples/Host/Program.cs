// Example program doing Trados Studio's part, and no more: it loads the plug-in assembly, finds the
// factory whose SupportsTranslationProviderUri accepts the URI, creates the provider and uses it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.Terminology.TerminologyProvider.Core;
using SearchMode = Sdl.LanguagePlatform.TranslationMemory.SearchMode;
using SearchResult = Sdl.LanguagePlatform.TranslationMemory.SearchResult;
using System.Windows.Forms;

namespace Host
{
    /// <summary>The host's credential store, kept in memory.</summary>
    public class CredentialStore : ITranslationProviderCredentialStore
    {
        /// <summary>
        /// Credentials are keyed by uri.ToString(), so two Uri instances with the same text share
        /// one entry.
        /// </summary>
        private readonly Dictionary<string, TranslationProviderCredential> _store = new Dictionary<string, TranslationProviderCredential>();
        public TranslationProviderCredential GetCredential(Uri uri)
        {
            TranslationProviderCredential c;
            // An unknown URI gives null instead of throwing, while a null uri throws
            // NullReferenceException at ToString.
            return _store.TryGetValue(uri.ToString(), out c) ? c : null;
        }
        /// <summary>
        /// The indexer assignment replaces a credential already stored for that URI, where
        /// Dictionary.Add would throw on the duplicate key.
        /// </summary>
        public void AddCredential(Uri uri, TranslationProviderCredential credential) { _store[uri.ToString()] = credential; }
    }

    /// <summary>What the translator has typed in the target segment: the prefix to complete.</summary>
    public class TypedText : Sdl.TranslationStudioAutomation.IntegrationApi.AutoSuggest.AbstractEditingContext
    {
        private readonly string prefix;
        public TypedText(string prefix) { this.prefix = prefix; }
        /// <summary>
        /// The whole typed text is offered as the only prefix, so the provider gets exactly one
        /// candidate to complete; a null prefix is passed on as a one-element sequence holding
        /// null.
        /// </summary>
        public override IEnumerable<string> GetAllPrefixes() { return new[] { prefix }; }
    }

    public static class Program
    {
        public static Assembly Plugin
        {
            // The DLL is looked up next to the host's executable (BaseDirectory), not in the
            // current directory. Each read calls LoadFrom again, which gives back the assembly
            // already loaded from that path, so types found on separate reads are the same.
            get { return Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StudioPlugin.TranslationProvider.dll")); }
        }

        /// <summary>Instances of the plug-in's classes marked with the given attribute.</summary>
        public static IEnumerable<T> Marked<T>(Type attribute)
        {
            // Evaluated lazily: a type is instantiated through its public parameterless
            // constructor only when the sequence reaches it, so First or FirstOrDefault with a
            // predicate creates instances up to the first accepted one. A marked type with no such
            // constructor, or one not castable to T, throws at that point. Attributes inherited
            // from a base class are not counted because inherit is false.
            return Plugin.GetTypes().Where(t => t.GetCustomAttributes(attribute, false).Any()).Select(t => (T)Activator.CreateInstance(t));
        }

        public static ITranslationProvider Open(Uri uri, ITranslationProviderCredentialStore credentials)
        {
            // Factories are tried in the order GetTypes lists them, and the first that accepts the
            // URI wins, so when two factories accept the same URI the earlier type decides.
            var factory = Marked<ITranslationProviderFactory>(typeof(TranslationProviderFactoryAttribute)).FirstOrDefault(f => f.SupportsTranslationProviderUri(uri));
            if (factory == null) throw new ArgumentException("No factory accepts " + uri);
            // The provider-state argument is null, so the factory builds the provider from the URI
            // and the credential store alone.
            return factory.CreateTranslationProvider(uri, null, credentials);
        }

        public static ITranslationProviderLanguageDirection Direction(string uri, string src, string tgt)
        {
            // Each call opens a fresh provider with a new, empty CredentialStore, so GetCredential
            // returns null for every URI, and nothing is kept between calls.
            var provider = Open(new Uri(uri), new CredentialStore());
            // src and tgt are culture names such as en-US; GetCultureInfo throws
            // CultureNotFoundException for an unknown name.
            return provider.GetLanguageDirection(new LanguagePair(CultureInfo.GetCultureInfo(src), CultureInfo.GetCultureInfo(tgt)));
        }

        /// <summary>A unit as the editor hands it over when a segment is confirmed.</summary>
        public static TranslationUnit Unit(string src, string tgt, string source, string target)
        {
            // Each side holds one Text element, with no tags and no tokens.
            var s = new Segment(CultureInfo.GetCultureInfo(src));
            s.Add(source);
            var t = new Segment(CultureInfo.GetCultureInfo(tgt));
            t.Add(target);
            // The token pairs id 0 with a fresh random Guid, so two units built from the same
            // texts still carry different ResourceIds.
            return new TranslationUnit(s, t) { ResourceId = new PersistentObjectToken(0, Guid.NewGuid()) };
        }

        public static ITerminologyProvider OpenTermbase(string uri)
        {
            // Unlike Open, no accepting factory surfaces here as InvalidOperationException from
            // First rather than as ArgumentException.
            var factory = Marked<ITerminologyProviderFactory>(typeof(TerminologyProviderFactoryAttribute)).First(f => f.SupportsTerminologyProviderUri(new Uri(uri)));
            return factory.CreateTerminologyProvider(new Uri(uri), null);
        }

        /// <summary>The entries of the termbase whose source term is a word of the text.</summary>
        public static List<IEntry> Terms(ITerminologyProvider termbase, string text)
        {
            // Index 0 is used as the source language and index 1 as the target, so the termbase
            // must report at least two languages, in that order.
            var languages = termbase.GetLanguages();
            // At most 10 hits are asked for, and each hit is turned into its full entry with its
            // own GetEntry call by Id.
            return termbase.Search(text, languages[0], languages[1], 10, Sdl.Terminology.TerminologyProvider.Core.SearchMode.Normal, true)
                .Select(r => termbase.GetEntry(r.Id)).ToList();
        }

        /// <summary>The term viewer of the plug-in, on the termbase, in a window.</summary>
        public static ITerminologyProviderViewerWinFormsUI Viewer(ITerminologyProvider termbase, out Form window)
        {
            // Only the first marked viewer type is used; First throws when the plug-in has none.
            var viewer = Marked<ITerminologyProviderViewerWinFormsUI>(typeof(TerminologyProviderViewerWinFormsUIAttribute)).First();
            var languages = termbase.GetLanguages();
            viewer.Initialize(termbase, languages[0].Locale, languages[1].Locale);
            // The form is only built here; the caller shows it and owns it through the out
            // parameter.
            window = new Form { Text = "Term viewer", Width = 500, Height = 300 };
            // Fill docking makes the viewer follow the window's size.
            viewer.Control.Dock = DockStyle.Fill;
            window.Controls.Add(viewer.Control);
            return viewer;
        }

        public static IEnumerable<Control> All(Control control)
        {
            // Pre-order and depth-first, without the root: each child is followed by all its
            // descendants before the next sibling. For example, a form holding panel P (with text
            // box T and button B) and then label L yields P, T, B, L. Recursion depth equals
            // nesting depth.
            return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        /// <summary>The plug-in's auto-suggest provider, as the host starts it when a document opens.</summary>
        public static Sdl.TranslationStudioAutomation.IntegrationApi.AutoSuggest.AbstractAutoSuggestProvider AutoSuggest()
        {
            var provider = Marked<Sdl.TranslationStudioAutomation.IntegrationApi.AutoSuggest.AbstractAutoSuggestProvider>(
                typeof(Sdl.TranslationStudioAutomation.IntegrationApi.AutoSuggest.AutoSuggestProviderAttribute)).First();
            // The provider gets a new Document as its active document before it is ever asked to
            // suggest, so code that reads ActiveDocument finds it set.
            provider.ActiveDocument = new Sdl.TranslationStudioAutomation.IntegrationApi.Document();
            return provider;
        }

        public static List<string> Suggestions(Sdl.TranslationStudioAutomation.IntegrationApi.AutoSuggest.AbstractAutoSuggestProvider provider, string prefix)
        {
            var found = provider.Suggest(new TypedText(prefix));
            // A null result from Suggest gives an empty list. Otherwise every result must be an
            // AutoSuggestTextResult, or Cast throws InvalidCastException when ToList enumerates
            // it.
            return found == null ? new List<string>()
                : found.Cast<Sdl.TranslationStudioAutomation.IntegrationApi.AutoSuggest.AutoSuggestTextResult>().Select(r => r.Text).ToList();
        }

        /// <summary>
        /// Answers the dialogs that open, as the user would, one step after the other: "name=value" fills the field of
        /// that name or label, "pick:value" selects that value of a list, a word clicks the button of that text, a function
        /// does what it likes and says if it could.
        /// What is still open when no step could be applied for 20 s is closed; the answering ends with the dialogs.
        /// </summary>
        public static void Answer(params object[] steps)
        {
            // A step is dequeued only once Apply reports success, so a step that fails is retried
            // on every tick until it applies or the 20 s limit closes the dialog.
            var queue = new Queue<object>(steps);
            // A WinForms timer ticks on the thread's message loop, so Answer returns at once and
            // nothing happens until a loop runs, such as the modal loop of the dialog that Browse
            // or Edit opens afterwards. Each 200 ms tick applies at most one step.
            var timer = new Timer { Interval = 200 };
            // This holds the time of the last step applied or dialog closed, and the 20 s limit is
            // measured from it; the lambda captures it, so each tick sees the value the last tick
            // set.
            DateTime progress = DateTime.Now;
            timer.Tick += (sender, e) =>
            {
                // The most recently opened form that is visible is taken as the dialog being
                // answered.
                var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                if (form == null)
                {
                    // With no visible form the timer keeps polling while steps remain, waiting for
                    // the next dialog; it stops only when no dialog is visible and the queue is
                    // empty.
                    if (queue.Count == 0) timer.Stop();
                    return;
                }
                // Short-circuit order matters: with an empty queue Peek is never called, and the
                // dialog can only time out.
                if (queue.Count > 0 && Apply(form, queue.Peek()))
                {
                    queue.Dequeue();
                    progress = DateTime.Now;
                }
                else if (DateTime.Now - progress > TimeSpan.FromSeconds(20))
                {
                    // The labels' text is logged so it shows what the dialog was asking when
                    // nobody answered it.
                    Console.Error.WriteLine("Closing the dialog left open: " + form.Text + " " + string.Join(" ", All(form).OfType<Label>().Select(l => l.Text)));
                    // Close is posted with BeginInvoke so the form closes after this handler
                    // returns. Resetting progress then gives the next dialog a full 20 s, and with
                    // an empty queue each dialog left open is closed in turn.
                    form.BeginInvoke((System.Action)form.Close);
                    progress = DateTime.Now;
                }
            };
            timer.Start();
        }

        /// <summary>
        /// This returns whether the step took effect. A step that is neither a Func&lt;Form,
        /// bool&gt; nor a string throws InvalidCastException at the cast below, and a null step
        /// throws at StartsWith.
        /// </summary>
        static bool Apply(Form form, object step)
        {
            if (step is Func<Form, bool>) return ((Func<Form, bool>)step)(form);
            string text = (string)step;
            // This is checked before '=', so "pick:a=b" selects "a=b"; Substring(5) drops the five
            // characters of "pick:", so "pick:fr-FR" selects "fr-FR" in the first ListBox of the
            // form.
            if (text.StartsWith("pick:"))
            {
                var list = All(form).OfType<ListBox>().FirstOrDefault();
                if (list != null) list.SelectedItem = text.Substring(5);
                // Success is read back from SelectedItem rather than assumed, so a value the list
                // does not hold fails the step and it is retried.
                return list != null && list.SelectedItem != null;
            }
            int eq = text.IndexOf('=');
            if (eq < 0)
            {
                // A step without '=' names a button by its text or its Name, and only enabled
                // buttons count, so a step waits while its button is disabled. Because of the '='
                // split, a button whose text contains '=' cannot be clicked.
                var button = All(form).OfType<Button>().FirstOrDefault(b => b.Enabled && (b.Text == text || b.Name == text));
                // The click is posted rather than run here, so a modal dialog it opens runs its
                // own loop after this tick returns instead of inside the handler.
                if (button != null) form.BeginInvoke((System.Action)button.PerformClick);
                return button != null;
            }
            // Only the first '=' splits the step, so "Filter=a=b" puts "a=b" into the field
            // Filter; "=x" looks for a field with an empty name.
            var field = Field(form, text.Substring(0, eq));
            string value = text.Substring(eq + 1);
            // For a NumericUpDown, decimal.Parse reads the value in the current culture and throws
            // FormatException on bad text, and a number outside the control's Minimum..Maximum
            // makes the control throw.
            if (field is ComboBox)
            {
                var box = (ComboBox)field;
                // Items match on ToString, or through a Value property on the item's type when it
                // has one. A Value that is not a string makes the cast throw InvalidCastException.
                box.SelectedItem = box.Items.Cast<object>().FirstOrDefault(i => i.ToString() == value || (string)i.GetType().GetProperty("Value")?.GetValue(i) == value);
                // When no item matches, the value is set as the box's text instead.
                if (box.SelectedItem == null) box.Text = value;
            }
            else if (field is NumericUpDown) ((NumericUpDown)field).Value = decimal.Parse(value);
            else if (field != null) field.Text = value;
            // A missing field fails the step, but a found field counts as done even if a combo box
            // kept no selection.
            return field != null;
        }

        /// <summary>The control of that name, or the one after the label of that text.</summary>
        public static Control Field(Control root, string name)
        {
            var all = All(root).ToList();
            // A control whose Name matches wins over any label; labels are left out of the name
            // match so that a label is never filled itself.
            var named = all.FirstOrDefault(c => c.Name == name && !(c is Label));
            if (named != null) return named;
            // Label text matches with or without a trailing colon, so "Server" finds a label
            // reading "Server:".
            var label = all.OfType<Label>().FirstOrDefault(l => l.Text == name || l.Text == name + ":");
            // The field is the control that follows the label among its parent's children, in
            // Controls collection order (z-order, not screen position); a label that comes last in
            // its parent gives null, and the step fails.
            return label == null ? null : label.Parent.Controls.Cast<Control>().SkipWhile(c => c != label).Skip(1).FirstOrDefault();
        }

        public static void Print(TranslationProviderDisplayInfo info)
        {
            // The icon's size is printed only when the info has an icon; the name and tooltip are
            // always printed.
            Console.WriteLine("Name: " + info.Name + "\nTooltip: " + info.TooltipText
                + (info.TranslationProviderIcon == null ? "" : "\nIcon: " + info.TranslationProviderIcon.Width + "x" + info.TranslationProviderIcon.Height));
        }

        public static void Print(IEntry entry)
        {
            // Only the first term of the first two languages is printed, followed by every
            // entry-level field as ", name=value"; an entry with fewer languages or terms throws.
            Console.WriteLine(entry.Languages[0].Terms[0].Value + " => " + entry.Languages[1].Terms[0].Value
                + string.Concat(entry.Fields.Select(f => ", " + f.Name + "=" + f.Value)));
        }

        public static void Print(SearchResults results)
        {
            Console.WriteLine(results.Count + " result(s)");
            foreach (var r in results)
            {
                var tu = r.MemoryTranslationUnit;
                // tu is the unit as the provider returned it, and only the plain text of each
                // segment is printed, so tags are dropped.
                Console.WriteLine("[" + r.ScoringResult.Match + "] " + tu.SourceSegment.ToPlain() + " => " + tu.TargetSegment.ToPlain());
                // The "s" format prints the creation date sortably as yyyy-MM-ddTHH:mm:ss,
                // followed by each field value's own ToString after its name.
                Console.WriteLine("    by " + tu.SystemFields.CreationUser + " " + tu.SystemFields.CreationDate.ToString("s")
                    + string.Concat(tu.FieldValues.Select(f => ", " + f.Name + "=" + f)));
            }
        }

        /// <summary>
        /// The exit code is 0 on success, 1 when a dialog is cancelled or an edit changes nothing,
        /// and 2 with the usage text for an unknown command or missing arguments.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                // With no arguments the empty string matches no case and falls through to the
                // usage text.
                switch (args.Length > 0 ? args[0] : "")
                {
                    case "index":
                        Console.WriteLine(TmIndexer.Indexer.Index(args[1], args[2]) + " units indexed into " + args[2]);
                        return 0;
                    case "add":
                        var tu = Unit(args[2], args[3], args[4], args[5]);
                        // The single unit goes with a previous-translation hash of 0, and [0]
                        // takes its one ImportResult.
                        var result = Direction(args[1], args[2], args[3]).AddOrUpdateTranslationUnits(new[] { tu }, new[] { 0 }, new ImportSettings { OverwriteExistingTUs = true })[0];
                        Console.WriteLine(result.Action + " " + result.ErrorCode);
                        return 0;
                    case "terms":
                        var entries = Terms(OpenTermbase(args[1]), args[2]);
                        // This gives "1 entry" for one, and "entries" for 0, 2 or more.
                        Console.WriteLine(entries.Count + " entr" + (entries.Count == 1 ? "y" : "ies"));
                        entries.ForEach(Print);
                        return 0;
                    case "term-add":
                        var termbase = OpenTermbase(args[1]);
                        // The method is looked up by reflection on the provider's concrete type
                        // and called with source term, target term, note and an empty field list.
                        // If no public method has that name, GetMethod returns null and Invoke
                        // throws; an exception inside it arrives wrapped in
                        // TargetInvocationException.
                        termbase.GetType().GetMethod("AddTermToGlossary").Invoke(termbase, new object[] { args[2], args[3], args[4], new List<KeyValuePair<string, string>>() });
                        Console.WriteLine("Added " + args[2] + " => " + args[3]);
                        return 0;
                    case "term-view":
                        Form window;
                        var shown = OpenTermbase(args[1]);
                        var viewer = Viewer(shown, out window);
                        // First throws InvalidOperationException when the text finds no entry, and
                        // that exception is not caught below.
                        var entry = Terms(shown, args[2]).First();
                        viewer.JumpToTerm(entry);
                        // The text boxes are read right after JumpToTerm, before the window is
                        // shown, to print what the viewer filled in.
                        foreach (var box in All(viewer.Control).OfType<TextBox>()) Console.WriteLine(box.Name + ": " + box.Text);
                        // The delay is args[3] seconds, 2 by default; the timer ticks only once
                        // Application.Run pumps messages, so the window stays open that long from
                        // when it starts running.
                        var close = new Timer { Interval = 1000 * (args.Length > 3 ? int.Parse(args[3]) : 2) };
                        close.Tick += (sender, e) => window.Close();
                        close.Start();
                        Application.Run(window);
                        return 0;
                    case "suggest":
                        var suggest = AutoSuggest();
                        Print(Direction(args[1], args[2], args[3]).SearchText(new SearchSettings { Mode = SearchMode.NormalSearch }, args[4]));
                        Console.WriteLine("Suggestions for \"" + args[5] + "\": " + string.Join(" | ", Suggestions(suggest, args[5])));
                        return 0;
                    case "batch":
                        // Every argument from args[5] on becomes a one-text segment in the source
                        // culture, and the results come back in the same order.
                        var segments = args.Skip(5).Select(text => { var seg = new Segment(CultureInfo.GetCultureInfo(args[2])); seg.Add(text); return seg; }).ToArray();
                        // "Search" is appended to the mode and parsed case-insensitively, so
                        // "exact" gives ExactSearch. An unknown mode throws ArgumentException,
                        // which escapes Main. MinScore 1 and an all-true mask have every segment
                        // searched.
                        var batch = Direction(args[1], args[2], args[3]).SearchSegmentsMasked(
                            new SearchSettings { Mode = (SearchMode)Enum.Parse(typeof(SearchMode), args[4] + "Search", true), MinScore = 1 }, segments, segments.Select(seg => true).ToArray());
                        for (int i = 0; i < segments.Length; i++)
                        {
                            Console.WriteLine("-- " + segments[i].ToPlain());
                            Print(batch[i]);
                        }
                        return 0;
                    case "browse":
                        // Answer starts first so that its timer answers the dialog Browse then
                        // opens modally; every argument after the kind is a step.
                        Answer(args.Skip(2).ToArray<object>());
                        if (args[1] == "tb")
                        {
                            var tbUi = Marked<ITerminologyProviderWinFormsUI>(typeof(TerminologyProviderWinFormsUIAttribute)).First();
                            var termbases = tbUi.Browse(null, null);
                            // A null result is read as the user cancelling the dialog.
                            if (termbases == null) { Console.WriteLine("Cancelled"); return 1; }
                            Console.WriteLine("URI: " + termbases[0].Uri + "\nName: " + tbUi.GetDisplayInfo(termbases[0].Uri).Name);
                            return 0;
                        }
                        // The comparison picks, for "index", a UI whose class name starts with
                        // "TmIndex", and for any other kind the first one whose name does not; UIs
                        // with a null TypeName are skipped.
                        var ui = Marked<ITranslationProviderWinFormsUI>(typeof(TranslationProviderWinFormsUiAttribute)).First(u => u.TypeName != null && (args[1] == "index") == u.GetType().Name.StartsWith("TmIndex"));
                        // The language pair is fixed to en-US into fr-FR, whatever the URI.
                        var browsed = ui.Browse(null, new[] { new LanguagePair(CultureInfo.GetCultureInfo("en-US"), CultureInfo.GetCultureInfo("fr-FR")) }, new CredentialStore());
                        if (browsed == null) { Console.WriteLine("Cancelled"); return 1; }
                        Console.WriteLine("URI: " + browsed[0].Uri);
                        Print(ui.GetDisplayInfo(browsed[0].Uri, null));
                        return 0;
                    case "edit":
                        Answer(args.Skip(2).ToArray<object>());
                        var edited = Open(new Uri(args[1]), new CredentialStore());
                        // The editing UI is the first one that accepts the opened provider's URI,
                        // and First throws when none does.
                        var editor = Marked<ITranslationProviderWinFormsUI>(typeof(TranslationProviderWinFormsUiAttribute)).First(u => u.SupportsTranslationProviderUri(edited.Uri));
                        bool changed = editor.Edit(null, edited, new[] { new LanguagePair(CultureInfo.GetCultureInfo("en-US"), CultureInfo.GetCultureInfo("fr-FR")) }, new CredentialStore());
                        // The URI is printed after Edit returns, so it shows the URI as Edit left
                        // it.
                        Console.WriteLine((changed ? "Changed" : "Unchanged") + "\nURI: " + edited.Uri);
                        Print(editor.GetDisplayInfo(edited.Uri, null));
                        return changed ? 0 : 1;
                    case "search":
                        var settings = new SearchSettings { Mode = (SearchMode)Enum.Parse(typeof(SearchMode), args[4] + "Search", true) };
                        Print(Direction(args[1], args[2], args[3]).SearchText(settings, args[5]));
                        return 0;
                }
            }
            catch (IndexOutOfRangeException) { }
            // This is reached for an unknown command and also when a command reads an argument
            // index that is not there, through the IndexOutOfRangeException caught above; for
            // example, "add" with four arguments fails at args[4]. Other exceptions are not
            // caught.
            Console.Error.WriteLine("usage: Host index <file.tmx> <folder>\n"
                + "       Host suggest <uri> <src> <tgt> <text> <prefix>\n"
                + "       Host batch <uri> <src> <tgt> <mode> <text>...\n"
                + "       Host browse tm|tb|index [field=value|pick:value|button]...\n"
                + "       Host edit <uri> [field=value|pick:value|button]...\n"
                + "       Host terms <uri> <text>\n"
                + "       Host term-add <uri> <source term> <target term> <note>\n"
                + "       Host term-view <uri> <text> [seconds]\n"
                + "       Host add <uri> <src> <tgt> <source text> <target text>\n"
                + "       Host search <uri> <src> <tgt> <Exact|Normal|Full|Concordance|TargetConcordance> <text>");
            return 2;
        }
    }
}
