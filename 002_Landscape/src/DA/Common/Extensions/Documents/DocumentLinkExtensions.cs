namespace DA.Common.Extensions.Documents;

public static class DocumentLinkExtensions
{
    /// <summary>
    /// Finds an element by unique id: in the host document, or, when a link instance's unique id
    /// is given, in that link's document. On failure both outputs are null.
    /// </summary>
    public static bool TryGetElementAndLinkInstance(this Document document, string linkInstanceId, string hostElementId,
        out RevitLinkInstance linkInstance, out Element element)
    {
        linkInstance = null;
        element = null;
        var source = document;
        if (!string.IsNullOrEmpty(linkInstanceId))
        {
            var link = document.GetElement(linkInstanceId) as RevitLinkInstance;
            source = link?.GetLinkDocument();
            if (source is null) return false;
            linkInstance = link;
        }
        element = source.GetElement(hostElementId);
        if (element is null) linkInstance = null;
        return element is not null;
    }
}
