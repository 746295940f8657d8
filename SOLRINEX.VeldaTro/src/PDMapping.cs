namespace SOLRINEX.VeldaTro
{
    /// <summary>
    /// Adds four string fields to Mapping and is declared in the SOLRINEX.VeldaTro namespace.
    /// </summary>
    public class PDMapping : Mapping
    {
        public string PipedriveEntity;
        public string PipedriveField;
        public string PipedriveLabel;
        public string PipedriveFieldType;
    }
}
