namespace SCHEMA.ST4.Index.Core.Items {
  using Server;

  /// <summary>
  /// The query processor handed to the index server's connection; it holds the processor whose
  /// items answer the searches.
  /// </summary>
  public class QueryProcessor : IQueryProcessor {
    /// <summary>
    /// The processor of the index server.
    /// </summary>
    public readonly Processor Processor;

    public QueryProcessor(Processor processor) {
      Processor = processor;
    }
  }
}
