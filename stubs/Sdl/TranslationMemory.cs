// Stand-in for Trados Studio's API (Sdl.LanguagePlatform.TranslationMemory): translation units, search
// settings and results, as the plug-in calls them. Not the real SDK.
using System;
using System.Collections;
using System.Collections.Generic;
using Sdl.Core.Globalization;
using Sdl.LanguagePlatform.Core;

namespace Sdl.LanguagePlatform.TranslationMemory
{
    public class PersistentObjectToken
    {
        public PersistentObjectToken(int id, Guid guid) { Id = id; Guid = guid; }
        public int Id { get; set; }
        public Guid Guid { get; set; }
    }

    public class SystemFields
    {
        public string CreationUser { get; set; }
        public string ChangeUser { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime ChangeDate { get; set; }
    }

    public enum FieldValueType { Unknown, SingleString, MultipleString, DateTime, SinglePicklist, MultiplePicklist, Integer }

    public abstract class FieldValue
    {
        public string Name { get; set; }
        public abstract FieldValueType ValueType { get; }
        public abstract string GetValueString();
        public override string ToString() { return GetValueString(); }
    }

    public class SingleStringFieldValue : FieldValue
    {
        public SingleStringFieldValue(string name, string value) { Name = name; Value = value; }
        public string Value { get; set; }
        public override FieldValueType ValueType { get { return FieldValueType.SingleString; } }
        public override string GetValueString() { return "\"" + Value + "\""; }
        public override string ToString() { return Value; }
    }

    public class FieldValues : IEnumerable<FieldValue>
    {
        private readonly List<FieldValue> _values = new List<FieldValue>();
        public void Add(FieldValue value) { _values.Add(value); }
        public IEnumerator<FieldValue> GetEnumerator() { return _values.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return _values.GetEnumerator(); }
    }

    public class FieldDefinitions { }

    public enum TranslationUnitOrigin { Unknown, TM, MachineTranslation, Alignment, ContextTM, ContextMatch, MatchInContext }

    public enum TranslationUnitFormat { Unknown, SDLTradosStudio2009, TradosTranslatorsWorkbench, SDLX }

    public class TranslationUnit
    {
        public TranslationUnit() { SystemFields = new SystemFields(); FieldValues = new FieldValues(); }
        public TranslationUnit(Segment source, Segment target) : this() { SourceSegment = source; TargetSegment = target; }
        public TranslationUnit(TranslationUnit other) : this()
        {
            SourceSegment = other.SourceSegment == null ? null : other.SourceSegment.Duplicate();
            TargetSegment = other.TargetSegment == null ? null : other.TargetSegment.Duplicate();
            SystemFields = new SystemFields
            {
                CreationUser = other.SystemFields.CreationUser, CreationDate = other.SystemFields.CreationDate,
                ChangeUser = other.SystemFields.ChangeUser, ChangeDate = other.SystemFields.ChangeDate
            };
            foreach (var v in other.FieldValues) FieldValues.Add(v);
            ResourceId = other.ResourceId; Origin = other.Origin; ConfirmationLevel = other.ConfirmationLevel;
            Format = other.Format; StructureContexts = other.StructureContexts; DocumentSegmentPair = other.DocumentSegmentPair;
        }

        public Segment SourceSegment { get; set; }
        public Segment TargetSegment { get; set; }
        public SystemFields SystemFields { get; set; }
        public FieldValues FieldValues { get; set; }
        public PersistentObjectToken ResourceId { get; set; }
        public TranslationUnitOrigin Origin { get; set; }
        public ConfirmationLevel ConfirmationLevel { get; set; }
        public TranslationUnitFormat Format { get; set; }
        public string[] StructureContexts { get; set; }
        public Sdl.FileTypeSupport.Framework.BilingualApi.ISegmentPair DocumentSegmentPair { get; set; }
    }

    public enum SearchMode { ExactSearch, NormalSearch, FullSearch, ConcordanceSearch, TargetConcordanceSearch }

    public class SortSpecification { }
    public class AutoLocalizationSettings { }
    public class FilterExpression { }

    public class SearchSettings
    {
        public SearchSettings() { Mode = SearchMode.NormalSearch; MinScore = 70; MaxResults = 5; }
        public SearchMode Mode { get; set; }
        public int MinScore { get; set; }
        public int MaxResults { get; set; }
        public SortSpecification SortSpecification { get; set; }
        public AutoLocalizationSettings AutoLocalizationSettings { get; set; }
        public bool CheckMatchingSublanguages { get; set; }
        public bool ComputeTranslationProposal { get; set; }
        public string CurrentStructureContext { get; set; }
    }

    public enum PenaltyType { Unknown, TextReplacement, MissingFormatting, ProviderPenalty, TagMismatch }

    public class Penalty
    {
        public Penalty(PenaltyType type, int malus) { PenaltyType = type; Malus = malus; }
        public PenaltyType PenaltyType { get; private set; }
        public int Malus { get; private set; }
    }

    public class ScoringResult
    {
        private readonly List<Penalty> _penalties = new List<Penalty>();
        public int BaseScore { get; set; }
        public bool IsStructureContextMatch { get; set; }
        public IList<Penalty> AppliedPenalties { get { return _penalties; } }
        public void ApplyPenalty(Penalty penalty) { _penalties.Add(penalty); }

        /// <summary>The base score less the penalties applied.</summary>
        public int Match
        {
            get
            {
                int m = BaseScore;
                foreach (var p in _penalties) m -= p.Malus;
                return Math.Max(0, m);
            }
        }
    }

    public class SearchResult
    {
        public SearchResult(TranslationUnit tu) { MemoryTranslationUnit = tu; }
        public TranslationUnit MemoryTranslationUnit { get; private set; }
        public ScoringResult ScoringResult { get; set; }
    }

    public class SearchResults : IEnumerable<SearchResult>
    {
        public SearchResults() { Results = new List<SearchResult>(); }
        public SearchResults(SortSpecification sort) : this() { }
        public Segment SourceSegment { get; set; }
        public List<SearchResult> Results { get; set; }
        public int Count { get { return Results.Count; } }
        public SearchResult this[int i] { get { return Results[i]; } }

        /// <summary>A null result is ignored.</summary>
        public void Add(SearchResult result) { if (result != null) Results.Add(result); }
        public IEnumerator<SearchResult> GetEnumerator() { return Results.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return Results.GetEnumerator(); }
    }

    public enum Action { Add, Discard, Overwrite, Merge, Error, SavedNew, SavedToTranslationMemory }

    public class ImportResult
    {
        public ImportResult(Action action) { Action = action; }
        public Action Action { get; set; }
        public ErrorCode ErrorCode { get; set; }
    }

    public class ImportSettings
    {
        public enum FieldUpdateMode { Merge, Overwrite, LeaveUnchanged }
        public enum NewFieldsOption { Ignore, AddToSetup, SkipTranslationUnit, Error }
        public enum ImportTUProcessingMode { ProcessCleanedTUOnly, ProcessRawTUOnly, ProcessBothTUs }

        public ImportSettings() { ProjectSettings = new FieldValues(); }
        public bool OverwriteExistingTUs { get; set; }
        public bool PlainText { get; set; }
        public FieldValues ProjectSettings { get; set; }
        public bool CheckMatchingSublanguages { get; set; }
        public object ConfirmationLevels { get; set; }
        public FieldUpdateMode ExistingFieldsUpdateMode { get; set; }
        public NewFieldsOption NewFields { get; set; }
        public ImportTUProcessingMode TUProcessingMode { get; set; }
        public FilterExpression Filter { get; set; }
        public bool AcronymsAutoSubstitution { get; set; }
        public int AlignmentQuality { get; set; }
        public string InvalidTranslationUnitsExportPath { get; set; }
    }

    public enum FuzzyIndexes { SourceWordBased = 1, SourceCharacterBased = 2, TargetCharacterBased = 4, TargetWordBased = 8 }
}
