// Stand-in for Trados Studio's API (Sdl.LanguagePlatform.TranslationMemoryApi): the provider interfaces
// that the plug-in implements and the host calls, their attributes and data classes. Not the real SDK.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;

namespace Sdl.LanguagePlatform.TranslationMemoryApi
{
    public enum TranslationMethod { TranslationMemory, MachineTranslation, Other }

    public class ProviderStatusInfo
    {
        /// <summary>
        /// Both arguments are discarded in this stub, so a status built here carries neither the
        /// availability flag nor the message. The Trados Studio class keeps both as properties.
        /// </summary>
        public ProviderStatusInfo(bool available, string statusMessage) { }
    }

    public interface ITranslationProvider
    {
        Uri Uri { get; }
        string Name { get; }
        bool IsReadOnly { get; }
        bool SupportsConcordanceSearch { get; }
        bool SupportsSourceConcordanceSearch { get; }
        bool SupportsTargetConcordanceSearch { get; }
        bool SupportsDocumentSearches { get; }
        bool SupportsFilters { get; }
        bool SupportsFuzzySearch { get; }
        bool SupportsMultipleResults { get; }
        bool SupportsPenalties { get; }
        bool SupportsPlaceables { get; }
        bool SupportsScoring { get; }
        bool SupportsSearchForTranslationUnits { get; }
        bool SupportsStructureContext { get; }
        bool SupportsTaggedInput { get; }
        bool SupportsTranslation { get; }
        bool SupportsUpdate { get; }
        bool SupportsWordCounts { get; }
        ProviderStatusInfo StatusInfo { get; }
        TranslationMethod TranslationMethod { get; }
        bool SupportsLanguageDirection(LanguagePair languageDirection);
        ITranslationProviderLanguageDirection GetLanguageDirection(LanguagePair languageDirection);
        void LoadState(string translationProviderState);
        void RefreshStatusInfo();
        string SerializeState();
    }

    public interface ITranslationProviderLanguageDirection
    {
        bool CanReverseLanguageDirection { get; }
        CultureInfo SourceLanguage { get; }
        CultureInfo TargetLanguage { get; }
        ITranslationProvider TranslationProvider { get; }
        ImportResult[] AddOrUpdateTranslationUnits(TranslationUnit[] translationUnits, int[] previousTranslationHashes, ImportSettings settings);
        ImportResult[] AddOrUpdateTranslationUnitsMasked(TranslationUnit[] translationUnits, int[] previousTranslationHashes, ImportSettings settings, bool[] mask);
        ImportResult AddTranslationUnit(TranslationUnit translationUnit, ImportSettings settings);
        ImportResult[] AddTranslationUnits(TranslationUnit[] translationUnits, ImportSettings settings);
        ImportResult[] AddTranslationUnitsMasked(TranslationUnit[] translationUnits, ImportSettings settings, bool[] mask);
        ImportResult UpdateTranslationUnit(TranslationUnit translationUnit);
        ImportResult[] UpdateTranslationUnits(TranslationUnit[] translationUnits);
        SearchResults SearchSegment(SearchSettings settings, Segment segment);
        SearchResults[] SearchSegments(SearchSettings settings, Segment[] segments);
        SearchResults[] SearchSegmentsMasked(SearchSettings settings, Segment[] segments, bool[] mask);
        SearchResults SearchText(SearchSettings settings, string segment);
        SearchResults SearchTranslationUnit(SearchSettings settings, TranslationUnit translationUnit);
        SearchResults[] SearchTranslationUnits(SearchSettings settings, TranslationUnit[] translationUnits);
        SearchResults[] SearchTranslationUnitsMasked(SearchSettings settings, TranslationUnit[] translationUnits, bool[] mask);
    }

    public interface ITranslationProviderFactory
    {
        ITranslationProvider CreateTranslationProvider(Uri translationProviderUri, string translationProviderState, ITranslationProviderCredentialStore credentialStore);
        TranslationProviderInfo GetTranslationProviderInfo(Uri translationProviderUri, string translationProviderState);
        bool SupportsTranslationProviderUri(Uri translationProviderUri);
    }

    public interface ITranslationProviderWinFormsUI
    {
        ITranslationProvider[] Browse(IWin32Window owner, LanguagePair[] languagePairs, ITranslationProviderCredentialStore credentialStore);
        bool Edit(IWin32Window owner, ITranslationProvider translationProvider, LanguagePair[] languagePairs, ITranslationProviderCredentialStore credentialStore);
        bool GetCredentialsFromUser(IWin32Window owner, Uri translationProviderUri, string translationProviderState, ITranslationProviderCredentialStore credentialStore);
        TranslationProviderDisplayInfo GetDisplayInfo(Uri translationProviderUri, string translationProviderState);
        bool SupportsEditing { get; }
        bool SupportsTranslationProviderUri(Uri translationProviderUri);
        string TypeDescription { get; }
        string TypeName { get; }
    }

    public class TranslationProviderCredential
    {
        /// <summary>
        /// The persist flag is ignored here. The Trados Studio credential keeps it as a property.
        /// </summary>
        public TranslationProviderCredential(string credential, bool persist) { Credential = credential; }
        public string Credential { get; private set; }
    }

    public interface ITranslationProviderCredentialStore
    {
        TranslationProviderCredential GetCredential(Uri uri);
        void AddCredential(Uri uri, TranslationProviderCredential credential);
    }

    public class TranslationProviderInfo
    {
        public TranslationMethod TranslationMethod { get; set; }
        public string Name { get; set; }
    }

    public class TranslationProviderDisplayInfo
    {
        public string Name { get; set; }
        public string TooltipText { get; set; }
        public Icon TranslationProviderIcon { get; set; }
        public Image SearchResultImage { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TranslationProviderFactoryAttribute : Attribute
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TranslationProviderWinFormsUiAttribute : Attribute
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    /// <summary>Builds a provider URI: scheme, user info, host, port and query parameters.</summary>
    public class TranslationProviderUriBuilder
    {
        private readonly List<KeyValuePair<string, string>> _params = new List<KeyValuePair<string, string>>();
        private readonly string _scheme;

        public TranslationProviderUriBuilder(string scheme) { _scheme = scheme; }

        public TranslationProviderUriBuilder(Uri uri)
        {
            _scheme = uri.Scheme;
            HostName = uri.Host;
            Port = uri.IsDefaultPort ? 0 : uri.Port;
            if (uri.UserInfo.Length > 0)
            {
                string[] parts = uri.UserInfo.Split(new[] { ':' }, 2);
                UserName = Uri.UnescapeDataString(parts[0]);
                if (parts.Length > 1) Password = Uri.UnescapeDataString(parts[1]);
            }
            foreach (string pair in uri.Query.TrimStart('?').Split('&'))
            {
                if (pair.Length == 0) continue;
                string[] kv = pair.Split(new[] { '=' }, 2);
                this[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
            }
        }

        public string UserName { get; set; }
        public string Password { get; set; }
        public string HostName { get; set; }
        /// <summary>0 means no port.</summary>
        public int Port { get; set; }

        public IEnumerable<string> ParameterKeys { get { return _params.Select(p => p.Key).ToList(); } }

        public string this[string key]
        {
            get
            {
                foreach (var p in _params) if (p.Key == key) return p.Value;
                return null;
            }
            set
            {
                int i = _params.FindIndex(p => p.Key == key);
                if (value == null) { if (i >= 0) _params.RemoveAt(i); }
                else if (i >= 0) _params[i] = new KeyValuePair<string, string>(key, value);
                else _params.Add(new KeyValuePair<string, string>(key, value));
            }
        }

        public Uri Uri
        {
            get
            {
                var sb = new System.Text.StringBuilder(_scheme + "://");
                if (!string.IsNullOrEmpty(UserName))
                {
                    sb.Append(Uri.EscapeDataString(UserName));
                    if (Password != null) sb.Append(':').Append(Uri.EscapeDataString(Password));
                    sb.Append('@');
                }
                sb.Append(string.IsNullOrEmpty(HostName) ? "localhost" : HostName);
                if (Port > 0) sb.Append(':').Append(Port);
                sb.Append('/');
                if (_params.Count > 0)
                    sb.Append('?').Append(string.Join("&", _params.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value))));
                return new Uri(sb.ToString());
            }
        }

        public override string ToString() { return Uri.ToString(); }
    }
}
