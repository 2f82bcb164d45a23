namespace PelveRio.Deliver.Export.Transmit
{
    public enum LinkContentKind
    {
        LinkedRvt, LinkedCad, LinkedImage, LinkedPdf, PdfSheet, PointCloud,
        MaterialTexture, KeynoteFile, SharedParameterFile, LookupTable, Decal
    }
}
