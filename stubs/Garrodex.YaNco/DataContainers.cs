// Stand-in replacement for Garrodex.YaNco: written from this project's callers only; in-memory functions, structures and tables.
using Garrodex.YaNco.TypeMapping;
using LanguageExt;
using static LanguageExt.Prelude;

namespace Garrodex.YaNco;

/// <summary>
/// A function or structure held in memory. With a layout (a structure type the stand-in knows) only the layout's
/// fields exist; without one (function parameters, table rows) any field may be set, and an unset field reads as initial.
/// </summary>
internal sealed class DataContainer : IFunction, IStructure, IDataContainerHandle, IFunctionDescriptionHandle
{
    private readonly IFieldMapper _mapper;
    private readonly IReadOnlyList<(string Name, int Length)> _layout;
    private bool _disposed;

    public DataContainer(string name, IFieldMapper mapper, IReadOnlyList<(string Name, int Length)> layout = null)
    {
        Name = name;
        _mapper = mapper;
        _layout = layout;
    }

    public string Name { get; }
    internal Dictionary<string, string> Fields { get; } = new();
    internal Dictionary<string, DataContainer> Structures { get; } = new();
    internal Dictionary<string, Table> Tables { get; } = new();

    internal DataContainer Structure(string name) =>
        Structures.TryGetValue(name, out var s) ? s : Structures[name] = new DataContainer(name, _mapper);

    internal Table TableOf(string name) =>
        Tables.TryGetValue(name, out var t) ? t : Tables[name] = new Table(name, _mapper);

    internal string Text(string field) => Fields.TryGetValue(field, out var v) ? v?.TrimEnd() ?? "" : "";

    public Either<RfcError, Unit> SetField<T>(string name, T value) =>
        CheckField(name).Bind(_ => _mapper.ToAbap(name, value)).Map(v =>
        {
            Fields[name] = v;
            return unit;
        });

    public Either<RfcError, T> GetField<T>(string name) =>
        from _ in CheckField(name)
        from v in _mapper.FromAbap<T>(name, Fields.TryGetValue(name, out var s) ? s : "")
        select v;

    public Either<RfcError, IStructure> GetStructure(string name) =>
        CheckHandle().Map(_ => (IStructure)Structure(name));

    public Either<RfcError, ITable> GetTable(string name) =>
        CheckHandle().Map(_ => (ITable)TableOf(name));

    public Either<RfcError, Unit> SetFromString(string content)
    {
        if (_disposed) return CheckHandle();
        if (_layout == null)
            return new RfcError(RfcRc.RFC_INVALID_PARAMETER, $"{Name} has no fixed-width layout");
        content ??= "";
        var offset = 0;
        foreach (var (field, length) in _layout)
        {
            Fields[field] = offset >= content.Length ? "" : content.Substring(offset, Math.Min(length, content.Length - offset));
            offset += length;
        }
        return unit;
    }

    private Either<RfcError, Unit> CheckField(string name) =>
        CheckHandle().Bind(_ => _layout == null || _layout.Any(f => f.Name == name)
            ? Right<RfcError, Unit>(unit)
            : new RfcError(RfcRc.RFC_INVALID_PARAMETER, $"Field {name} is not part of {Name}"));

    private Either<RfcError, Unit> CheckHandle() =>
        _disposed ? new RfcError(RfcRc.RFC_INVALID_HANDLE, $"The handle of {Name} is no longer valid") : unit;

    /// <summary>
    /// Dispose here only sets a flag, so later calls on this container answer RFC_INVALID_HANDLE;
    /// the library's Dispose instead releases the SAP handle behind the function or structure.
    /// </summary>
    public void Dispose() => _disposed = true;

    public override string ToString() => Name;
}

internal sealed class Table : ITable, IDataContainerHandle
{
    private readonly IFieldMapper _mapper;
    public Table(string name, IFieldMapper mapper) { Name = name; _mapper = mapper; }

    public string Name { get; }
    internal List<DataContainer> RowList { get; } = new();
    public IEnumerable<IStructure> Rows => RowList;

    /// <summary>
    /// Appending a row always succeeds in this stub, while the library appends through the RFC
    /// runtime, which can report an error.
    /// </summary>
    public Either<RfcError, IStructure> AppendRow() => Right<RfcError, IStructure>(Row());

    internal DataContainer Row()
    {
        var row = new DataContainer(Name, _mapper);
        RowList.Add(row);
        return row;
    }

    public override string ToString() => $"{Name}[{RowList.Count}]";
}
