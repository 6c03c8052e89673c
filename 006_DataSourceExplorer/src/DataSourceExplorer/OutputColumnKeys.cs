namespace DataSourceExplorer;

/// <summary>Profile columns of the output data: each key is also the row column it reads.</summary>
public static class OutputColumnKeys
{
    public const string Sample = nameof(Sample);
    public const string TypicalValues = nameof(TypicalValues);
    public const string TypicalValuesColumn = nameof(TypicalValues);
    public const string AllRowsTypicalValues = nameof(AllRowsTypicalValues);
    public const string DistinctCount = nameof(DistinctCount);
    public const string NullCount = nameof(NullCount);
    public const string MaxLength = nameof(MaxLength);
}
