// Stand-in replacement for Garrodex.YaNco: written from this project's callers only; the functional helpers the handlers chain.
using LanguageExt;
using static LanguageExt.Prelude;

namespace Garrodex.YaNco;

public static class FunctionalFunctionsExtensions
{
    public static Either<RfcError, TInput> SetField<TInput, T>(this Either<RfcError, TInput> self, string name, T value)
        where TInput : IDataContainer =>
        self.Bind(c => c.SetField(name, value).Map(_ => c));

    public static Either<RfcError, TInput> SetStructure<TInput, TResult>(this Either<RfcError, TInput> self, string structureName,
        Func<Either<RfcError, IStructure>, Either<RfcError, TResult>> map)
        where TInput : IDataContainer =>
        from container in self
        from structure in container.GetStructure(structureName)
        from mapped in map(Right<RfcError, IStructure>(structure))
        from inner in Flatten(mapped)
        select container;

    /// <summary>
    /// Appends one row per item and fills it through the mapper. The mapper may return the row itself or, from a LINQ
    /// query, a nested Either of it; a Left at either level stops the chain with that error.
    /// </summary>
    public static Either<RfcError, TInput> SetTable<TInput, TItem, TResult>(this Either<RfcError, TInput> self, string tableName,
        IEnumerable<TItem> items, Func<Either<RfcError, IStructure>, TItem, Either<RfcError, TResult>> map)
        where TInput : IDataContainer =>
        self.Bind(container => container.GetTable(tableName).Bind(table =>
        {
            foreach (var item in items)
            {
                var filled = from row in table.AppendRow()
                             from mapped in map(Right<RfcError, IStructure>(row), item)
                             from inner in Flatten(mapped)
                             select container;
                if (filled.IsLeft) return filled;
            }
            return Right<RfcError, TInput>(container);
        }));

    public static Either<RfcError, TResult> MapStructure<TInput, TResult>(this Either<RfcError, TInput> self, string structureName,
        Func<IStructure, Either<RfcError, TResult>> map)
        where TInput : IDataContainer =>
        from container in self
        from structure in container.GetStructure(structureName)
        from result in map(structure)
        select result;

    public static Either<RfcError, Seq<TResult>> MapTable<TInput, TResult>(this Either<RfcError, TInput> self, string tableName,
        Func<IStructure, Either<RfcError, TResult>> map)
        where TInput : IDataContainer =>
        from container in self
        from table in container.GetTable(tableName)
        from rows in table.Rows.ToSeq().Map(map).Sequence()
        select rows;

    public static EitherAsync<L, T> Use<L, R, T>(this EitherAsync<L, R> self, Func<EitherAsync<L, R>, EitherAsync<L, T>> use)
        where R : IDisposable =>
        UseAsync(self, use).ToAsync();

    private static async Task<Either<L, T>> UseAsync<L, R, T>(EitherAsync<L, R> self, Func<EitherAsync<L, R>, EitherAsync<L, T>> use)
        where R : IDisposable
    {
        var resource = await self.ToEither();
        try
        {
            return await use(resource.ToAsync()).ToEither();
        }
        finally
        {
            resource.IfRight(r => r.Dispose());
        }
    }

    private static Either<RfcError, Unit> Flatten<T>(T mapped) =>
        mapped is Either<RfcError, IStructure> nested ? nested.Map(_ => unit) : unit;
}
