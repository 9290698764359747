namespace Ixrovik.Search
{
    /// <summary>
    /// No explicit values, so reordering members renumbers them; Auto is 0, the default.
    /// </summary>
    public enum GenerationMode
    {
        /// <summary>Automatically decide based on document count</summary>
        Auto,

        /// <summary>Batch embedding generation</summary>
        Batch,

        /// <summary>Immediate embedding generation</summary>
        Direct
    }
}
