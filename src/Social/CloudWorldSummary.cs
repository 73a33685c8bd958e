namespace TorreTor.Social
{
    /// <summary>
    /// One public world as the cloud browse returns it; worldJson is the bundled WorldData.
    /// </summary>
    public sealed class CloudWorldSummary
    {
        public string playerId, worldName, creator, category, description, savedAt, worldJson;
        public int pieceCount;
    }
}
