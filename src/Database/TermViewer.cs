/*
 * Shows and edits database terms through a TermEditor control that serves as the viewer's UI.
 * Initialize hands the editor the provider when it is a DatabaseTerminologyProvider, which marks
 * the viewer initialized. The add, edit and jump calls fill the editor's source, target, note and
 * property fields, either from an entry or from plain strings.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using System.Windows.Forms;
using System.Globalization;
using Sdl.Terminology.TerminologyProvider.Core;
using StudioPlugin.TranslationProvider.Common;

namespace StudioPlugin.TranslationProvider.Database
{
    /// <summary>
   ///  An example of a viewer
    /// </summary>
    [TerminologyProviderViewerWinFormsUIAttribute()]
	public class DatabaseTerminologyProviderViewerWinFormsUI : ITerminologyProviderViewerWinFormsUI
	{
        public event EventHandler<EntryEventArgs> SelectedTermChanged;

        public event EventHandler TermChanged;

        public Control Control
        {
            get { return editor; }
        }

        private TermEditor editor = new TermEditor();

        public bool Initialized
        {
            // Any other provider type casts to null in Initialize, so the viewer then stays
            // uninitialized.
            get { return editor.Provider != null; }
        }

        public IEntry SelectedTerm
        {
            // No entry is tracked: the getter gives null and assigned values are dropped.
            get
            {
                return null;
            }
            set
            {
            }
        }


        public void AddAndEditTerm(IEntry term, string source, string target)
        {
            // The jump fills the editor from the entry; AddTerm then overwrites source and target
            // and clears the note and properties, leaving only the given strings.
            JumpToTerm(term);
            AddTerm(source, target);
        }



        public void AddTerm(string source, string target)
        {
            editor.setSource(source);
            editor.setTarget(target);
            editor.setNote("");
            editor.setProperties(new List<IEntryField>());
        }



        public void EditTerm(IEntry term)
        {
            JumpToTerm(term);
        }



        public void Initialize(ITerminologyProvider terminologyProvider, CultureInfo source, CultureInfo target)
        {
            editor.Provider = terminologyProvider as DatabaseTerminologyProvider;
        }



        public void JumpToTerm(IEntry entry)
        {
			AppConfig.commonLogger.log("", "Jump to " + entry.Languages[0].Terms[0].Value);

            // The first language is taken as source and the second as target, each using its first
            // term.
            editor.setSource(entry.Languages[0].Terms[0].Value);
            editor.setTarget(entry.Languages[1].Terms[0].Value);
            editor.setProperties(entry.Fields);
            // When several Note fields exist the last one wins; with none, the note shown before
            // is kept.
            foreach (IEntryField field in entry.Fields)
                if (field.Name.Equals("Note", StringComparison.CurrentCultureIgnoreCase))
                    editor.setNote(field.Value);
        }



        public void Release()
        {
        }



        public bool SupportsTerminologyProviderUri(Uri terminologyProviderUri)
        {
            // A URI is supported when its scheme appears in the direct, ODBC or REST scheme list.
            return DatabaseProviderConfig.Compatibilities("Protocol.Schemes.direct").Contains(terminologyProviderUri.Scheme) ||
                   DatabaseProviderConfig.Compatibilities("Protocol.Schemes.odbc").Contains(terminologyProviderUri.Scheme) ||
                   DatabaseProviderConfig.Compatibilities("Protocol.Schemes.rest").Contains(terminologyProviderUri.Scheme);
        }
    }
}
