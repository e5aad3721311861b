// Stand-in for Trados Studio's API (Sdl.Terminology.TerminologyProvider.Core): the termbase provider
// interfaces that the plug-in implements and the host calls, and their data holders. Not the real SDK.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Sdl.Terminology.TerminologyProvider.Core
{
    public enum TerminologyProviderType { Custom }
    public enum SearchMode { Normal, Fuzzy }

    public interface ILanguage
    {
        CultureInfo Locale { get; }
        string Name { get; }
    }

    public interface IDefinitionLanguage : ILanguage { }

    public class DefinitionLanguage : IDefinitionLanguage
    {
        public bool IsBidirectional { get; set; }
        public CultureInfo Locale { get; set; }
        public string Name { get; set; }
        public bool TargetOnly { get; set; }
    }

    public interface IDescriptiveField { }
    public interface IDefinition { IList<IDefinitionLanguage> Languages { get; } }

    public class Definition : IDefinition
    {
        /// <summary>
        /// The fields argument is ignored in this stub, so no descriptive fields are kept. The
        /// Trados Studio Definition stores them alongside the languages.
        /// </summary>
        public Definition(IList<IDescriptiveField> fields, IList<IDefinitionLanguage> languages) { Languages = languages; }
        public IList<IDefinitionLanguage> Languages { get; private set; }
    }

    public interface ISearchResult
    {
        int Id { get; }
        string Text { get; }
        ILanguage Language { get; }
        int Score { get; }
    }

    public class SearchResult : ISearchResult
    {
        public int Id { get; set; }
        public string Text { get; set; }
        public ILanguage Language { get; set; }
        public int Score { get; set; }
    }

    public interface IEntryField { string Name { get; } string Value { get; } }
    public interface IEntryTerm { string Value { get; } }
    public interface IEntryLanguage { CultureInfo Locale { get; } string Name { get; } IList<IEntryTerm> Terms { get; } }
    public interface IEntry { int Id { get; } IList<IEntryLanguage> Languages { get; } IList<IEntryField> Fields { get; } }

    public class EntryField : IEntryField { public string Name { get; set; } public string Value { get; set; } }

    public class EntryTerm : IEntryTerm
    {
        public IEntryLanguage ParentLanguage { get; set; }
        public string Value { get; set; }
    }

    public class EntryLanguage : IEntryLanguage
    {
        public CultureInfo Locale { get; set; }
        public string Name { get; set; }
        public IEntry ParentEntry { get; set; }
        public IList<IEntryTerm> Terms { get; } = new List<IEntryTerm>();
    }

    public class Entry : IEntry
    {
        public int Id { get; set; }
        public IList<IEntryLanguage> Languages { get; } = new List<IEntryLanguage>();
        public IList<IEntryField> Fields { get; } = new List<IEntryField>();
    }

    public interface ITerminologyProvider : IDisposable
    {
        IDefinition Definition { get; }
        string Id { get; }
        string Name { get; }
        string Description { get; }
        Uri Uri { get; }
        bool SearchEnabled { get; }
        TerminologyProviderType Type { get; }
        IList<ILanguage> GetLanguages();
        void SetDefault(bool value);
        IEntry GetEntry(int id);
        IEntry GetEntry(int id, IEnumerable<ILanguage> languages);
        IList<ISearchResult> Search(string text, ILanguage source, ILanguage destination, int maxResultsCount, SearchMode mode, bool targetRequired);
    }

    public class TerminologyProviderCredential
    {
        /// <summary>
        /// The persist flag is dropped in this stub. The Trados Studio credential keeps it as a
        /// property.
        /// </summary>
        public TerminologyProviderCredential(string credentialString, bool persist) { CredentialString = credentialString; }
        public string CredentialString { get; private set; }
    }

    public interface ITerminologyProviderCredentialStore
    {
        TerminologyProviderCredential GetCredential(Uri uri);
        void AddCredential(Uri uri, TerminologyProviderCredential credential);
    }

    public interface ITerminologyProviderFactory
    {
        ITerminologyProvider CreateTerminologyProvider(Uri terminologyProviderUri, ITerminologyProviderCredentialStore credentials);
        bool SupportsTerminologyProviderUri(Uri terminologyProviderUri);
    }

    public class TerminologyProviderDisplayInfo
    {
        public string Name { get; set; }
        public string TooltipText { get; set; }
        public Icon TerminologyProviderIcon { get; set; }
        public Icon SearchResultIcon { get; set; }
    }

    public interface ITerminologyProviderWinFormsUI
    {
        bool SupportsEditing { get; }
        string TypeDescription { get; }
        string TypeName { get; }
        ITerminologyProvider[] Browse(IWin32Window owner, ITerminologyProviderCredentialStore credentialStore);
        bool Edit(IWin32Window owner, ITerminologyProvider provider);
        TerminologyProviderDisplayInfo GetDisplayInfo(Uri terminologyProviderUri);
        bool SupportsTerminologyProviderUri(Uri terminologyProviderUri);
    }

    public class EntryEventArgs : EventArgs { }

    public interface ITerminologyProviderViewerWinFormsUI
    {
        event EventHandler<EntryEventArgs> SelectedTermChanged;
        event EventHandler TermChanged;
        Control Control { get; }
        bool Initialized { get; }
        IEntry SelectedTerm { get; set; }
        void AddAndEditTerm(IEntry term, string source, string target);
        void AddTerm(string source, string target);
        void EditTerm(IEntry term);
        void Initialize(ITerminologyProvider terminologyProvider, CultureInfo source, CultureInfo target);
        void JumpToTerm(IEntry entry);
        void Release();
        bool SupportsTerminologyProviderUri(Uri terminologyProviderUri);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TerminologyProviderFactoryAttribute : Attribute
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TerminologyProviderWinFormsUIAttribute : Attribute
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TerminologyProviderViewerWinFormsUIAttribute : Attribute
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
