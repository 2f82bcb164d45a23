// Stand-in for Revit's API (RevitAPI): transactions and failure handling, written from this add-in's calls.
namespace Autodesk.Revit.DB
{
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    public abstract class TransactionBase : IDisposable
    {
        protected readonly Document _doc;
        protected TransactionStatus _status = TransactionStatus.Uninitialized;
        protected TransactionBase(Document doc) { _doc = doc; }
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public virtual TransactionStatus Start()
        {
            if (_status == TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has already started.");
            _doc._undo.Push(new List<Action>());
            return _status = TransactionStatus.Started;
        }
        public virtual TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            var log = _doc._undo.Pop();
            if (_doc._undo.Count > 0) _doc._undo.Peek().AddRange(log);
            return _status = TransactionStatus.Committed;
        }
        public virtual TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            var log = _doc._undo.Pop();
            for (int i = log.Count - 1; i >= 0; i--) log[i]();
            return _status = TransactionStatus.RolledBack;
        }
        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }

    public class Transaction : TransactionBase
    {
        private FailureHandlingOptions _options = new FailureHandlingOptions();
        public Transaction(Document doc, string name) : base(doc) { }
        public FailureHandlingOptions GetFailureHandlingOptions() => _options;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) { _options = options; }
        public override TransactionStatus Commit()
        {
            if (_status == TransactionStatus.Started && _options.FailuresPreprocessor != null)
            {
                var acc = new FailuresAccessor(_doc, _doc._pendingFailures);
                var r = _options.FailuresPreprocessor.PreprocessFailures(acc);
                _doc._pendingFailures.Clear();
                if (r == FailureProcessingResult.ProceedWithRollBack) return RollBack();
            }
            // Failures are dropped and the commit goes ahead whatever their severity, unlike
            // Revit, which does not commit past errors that stay unresolved.
            _doc._pendingFailures.Clear();
            return base.Commit();
        }
    }

    public class SubTransaction : TransactionBase
    {
        /// <summary>
        /// No check is made that a transaction is open, unlike Revit, where starting a
        /// sub-transaction outside one throws.
        /// </summary>
        public SubTransaction(Document doc) : base(doc) { }
    }

    public class TransactionGroup : TransactionBase
    {
        public TransactionGroup(Document doc, string name) : base(doc) { }
        public TransactionStatus Assimilate() => Commit();
    }

    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack }
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }

    public interface IFailuresPreprocessor { FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor); }

    public class FailureHandlingOptions
    {
        public IFailuresPreprocessor FailuresPreprocessor { get; private set; }
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor p) { FailuresPreprocessor = p; return this; }
        /// <summary>
        /// Both setters ignore their argument, unlike Revit, which keeps these options for failure
        /// processing.
        /// </summary>
        public FailureHandlingOptions SetClearAfterRollback(bool v) => this;
        public FailureHandlingOptions SetForcedModalHandling(bool v) => this;
    }

    public class FailureDefinitionId
    {
        public FailureDefinitionId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
        public override bool Equals(object obj) => obj is FailureDefinitionId o && o.Guid == Guid;
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public class FailureMessage
    {
        private readonly List<ElementId> _ids = new List<ElementId>();
        public FailureMessage(FailureDefinitionId id) { FailureDefinitionId = id; }
        public FailureDefinitionId FailureDefinitionId { get; }
        public FailureDefinitionId GetFailureDefinitionId() => FailureDefinitionId;
        public FailureSeverity Severity { get; set; } = FailureSeverity.Warning;
        public FailureSeverity GetSeverity() => Severity;
        public string Description { get; set; } = "";
        public string GetDescriptionText() => Description;
        public FailureMessage SetFailingElements(ICollection<ElementId> ids) { _ids.Clear(); _ids.AddRange(ids); return this; }
        public ICollection<ElementId> GetFailingElementIds() => _ids.ToList();
        public ICollection<ElementId> GetFailingElements() => _ids.ToList();
    }

    public class FailureMessageAccessor
    {
        private readonly FailureMessage _m;
        internal FailureMessageAccessor(FailureMessage m) { _m = m; }
        public FailureSeverity GetSeverity() => _m.Severity;
        public string GetDescriptionText() => _m.Description;
        public ICollection<ElementId> GetFailingElementIds() => _m.GetFailingElementIds();
    }

    public class FailuresAccessor
    {
        private readonly List<FailureMessage> _messages;
        internal FailuresAccessor(Document doc, List<FailureMessage> messages) { Document = doc; _messages = messages; }
        public Document GetDocument() => Document;
        public Document Document { get; }
        public IList<FailureMessageAccessor> GetFailureMessages() => _messages.Select(m => new FailureMessageAccessor(m)).ToList();
        /// <summary>
        /// Every warning with the same text is removed, not only this message, unlike Revit, which
        /// deletes just the given warning.
        /// </summary>
        public void DeleteWarning(FailureMessageAccessor m) { _messages.RemoveAll(x => x.Description == m.GetDescriptionText() && x.Severity == FailureSeverity.Warning); }
        public List<ElementId> DeletedElements { get; } = new List<ElementId>();
        public void DeleteElements(IList<ElementId> ids) { foreach (var i in ids) Document.Delete(i); DeletedElements.AddRange(ids); }
        public void DeleteAllWarnings() { _messages.RemoveAll(x => x.Severity == FailureSeverity.Warning); }
    }
}
