// Stand-in for Trados Studio's API (Sdl.TranslationStudioAutomation.IntegrationApi.AutoSuggest): the base of an
// auto-suggest provider and the types of its suggestions, as the plug-in uses them. Not the real SDK.
using System;
using System.Collections.Generic;
using Sdl.FileTypeSupport.Framework.BilingualApi;

namespace Sdl.TranslationStudioAutomation.IntegrationApi.AutoSuggest
{
    public class AutoSuggestProviderSettings
    {
        public bool Enabled { get; set; } = true;
        public int Priority { get; set; }
    }

    /// <summary>What the translator is typing: the prefixes to complete.</summary>
    public abstract class AbstractEditingContext
    {
        public abstract IEnumerable<string> GetAllPrefixes();
    }

    public abstract class AbstractAutoSuggestResult
    {
        public int Priority { get; set; }
    }

    public class AutoSuggestTextResult : AbstractAutoSuggestResult
    {
        public AutoSuggestTextResult(AbstractEditingContext context, string text) { Text = text; }
        public string Text { get; private set; }
    }

    public abstract class AbstractAutoSuggestProvider
    {
        private Document _document;
        private ISegmentPair _segmentPair;

        /// <summary>Set by the host when the translator opens a document, which tells the provider.</summary>
        public Document ActiveDocument { get { return _document; } set { _document = value; OnActiveDocumentChanged(); } }

        /// <summary>Set by the host when the translator moves to another segment, which tells the provider.</summary>
        public ISegmentPair ActiveSegmentPair { get { return _segmentPair; } set { _segmentPair = value; OnActiveSegmentChanged(); } }
        public AutoSuggestProviderSettings Settings { get; } = new AutoSuggestProviderSettings();

        protected virtual void OnActiveDocumentChanged() { }
        protected virtual void OnActiveSegmentChanged() { }
        protected virtual void OnSettingsChanged() { }
        protected abstract IEnumerable<AbstractAutoSuggestResult> GetSuggestions(AbstractEditingContext context);

        /// <summary>The host's call for the suggestions of what is being typed.</summary>
        public IEnumerable<AbstractAutoSuggestResult> Suggest(AbstractEditingContext context) { return GetSuggestions(context); }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class AutoSuggestProviderAttribute : Attribute
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
