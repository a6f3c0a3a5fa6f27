namespace vellefen
{
    /// <summary>
    /// File format in which serialized content exists
    /// </summary>
    public enum SerializedFormat
    {
        /// <summary>
        /// Values are implicit, so reordering these members changes their numbers.
        /// </summary>
        Binary,
        Document,
        StringDocument
    }
}
