/*
 * Keeps, for each open Rhino document, a lazily filled cache of Excel-linked block instances, and
 * rebuilds it from JSON stored as a user string on each instance's attributes. Adding a link reads
 * an Excel range on a worker thread, asks for an insertion point, builds the geometry, creates a
 * block definition and an instance, and then writes the link metadata onto that instance. Updating
 * re-reads the range, either the stored one or a newly picked one, and swaps the definition's
 * geometry in place. Each public change raises Changed.
 */
using System.Text.Json;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;
using DocumentObjectType = Rhino.DocObjects.ObjectType;
using GeometryAttributes = Rhino.DocObjects.ObjectAttributes;

namespace ExcelWorksForRhino;

public sealed class LinkManager
{
    /// <summary>
    /// User-string key on the instance attributes that holds the serialized PersistedLink JSON.
    /// </summary>
    private const string MetadataKey = "ExcelWorks.Link";
    private readonly ExcelComReader _reader = new();
    private readonly RhinoTableBuilder _builder = new();
    /// <summary>
    /// Keyed by RhinoDoc.RuntimeSerialNumber. GetLinks hands out the same list objects, so later
    /// adds and removes show up to callers who hold one.
    /// </summary>
    private readonly Dictionary<uint, List<ExcelLink>> _linksByDocument = new();

    public event EventHandler? Changed;

    public IReadOnlyList<ExcelLink> GetLinks(RhinoDoc doc)
    {
        if (doc is null)
        {
            return Array.Empty<ExcelLink>();
        }

        EnsureLoaded(doc);
        // EnsureLoaded has just made sure an entry exists, so the indexer cannot miss.
        return _linksByDocument[doc.RuntimeSerialNumber];
    }

    public void Reload(RhinoDoc doc)
    {
        if (doc is null)
        {
            return;
        }

        // Replaces the cache entry with a fresh scan even if one exists. Rebuilt links carry only
        // location data, with no cell values.
        _linksByDocument[doc.RuntimeSerialNumber] = ReadPersistedLinks(doc);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Forget(RhinoDoc doc)
    {
        if (doc is null)
        {
            return;
        }

        // Dropping the entry makes the next GetLinks or LinksFor call rescan the document.
        _linksByDocument.Remove(doc.RuntimeSerialNumber);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task AddFromExcelAsync(RhinoDoc doc, Action<string>? progress = null)
    {
        progress?.Invoke("Waiting for an Excel range...");
        // The prompt runs on the thread pool, so the progress callback is invoked from that thread
        // with row and total counts.
        var snapshot = await Task.Run(() => _reader.PromptForRange((row, total) => progress?.Invoke($"Reading Excel row {row} of {total}...")));

        progress?.Invoke("Select an insertion point in Rhino.");
        using var point = new GetPoint();
        point.SetCommandPrompt("Select insertion point (upper-right corner of Excel table)");
        // A cancelled or non-point result returns before anything is added to the document.
        if (point.Get() != GetResult.Point)
        {
            return;
        }

        progress?.Invoke("Preparing Rhino geometry...");
        var table = await Task.Run(() => _builder.Build(doc, snapshot));

        progress?.Invoke("Creating block...");
        // The definition's base point is the origin, so translating the instance by the picked
        // point places the table's origin there. A negative index means Rhino rejected the
        // definition.
        var definitionIndex = doc.InstanceDefinitions.Add(snapshot.BlockName, "ExcelWorks linked range", Point3d.Origin, table.Geometry, table.Attributes);
        if (definitionIndex < 0)
        {
            throw new InvalidOperationException("Could not create the ExcelWorks block definition.");
        }

        var instanceId = doc.Objects.AddInstanceObject(definitionIndex, Transform.Translation((Vector3d)point.Point()));
        var link = new ExcelLink
        {
            Id = Guid.NewGuid(),
            Source = snapshot,
            DefinitionIndex = definitionIndex,
            InstanceId = instanceId
        };

        // Metadata lives only on the instance. If saving it fails, the new instance and definition
        // are deleted so no unlinked block is left behind.
        try
        {
            Persist(doc, link);
        }
        catch
        {
            doc.Objects.Delete(instanceId, true);
            doc.InstanceDefinitions.Delete(definitionIndex, true, true);
            throw;
        }

        // The cache is extended only after persistence succeeded.
        LinksFor(doc).Add(link);
        doc.Views.Redraw();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task UpdateAsync(RhinoDoc doc, ExcelLink link, bool redefine, Action<string>? progress = null)
    {
        progress?.Invoke(redefine ? "Waiting for an Excel range..." : "Reading the linked Excel range...");
        // With redefine the user picks a new range. Otherwise ReadStoredRange receives
        // link.Source, which after a reload holds only path, workbook, sheet and address.
        var snapshot = await Task.Run(() => redefine
            ? _reader.PromptForRange((row, total) => progress?.Invoke($"Reading Excel row {row} of {total}..."))
            : _reader.ReadStoredRange(link.Source, (row, total) => progress?.Invoke($"Reading Excel row {row} of {total}...")));

        progress?.Invoke("Preparing Rhino geometry...");
        var table = await Task.Run(() => _builder.Build(doc, snapshot));

        progress?.Invoke("Updating block...");
        // Geometry is modified in place, so the existing instance keeps its Id and placement
        // transform.
        if (!doc.InstanceDefinitions.ModifyGeometry(link.DefinitionIndex, table.Geometry, table.Attributes))
        {
            throw new InvalidOperationException("Could not update the block definition.");
        }

        // Source is replaced before Persist so the saved JSON points at the new range, for example
        // a different sheet after redefining.
        link.Source = snapshot;
        Persist(doc, link);
        doc.Views.Redraw();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Delete(RhinoDoc doc, ExcelLink link)
    {
        // Removes the instance first, then the definition. Neither return value is checked before
        // the cache entry is removed.
        doc.Objects.Delete(link.InstanceId, true);
        doc.InstanceDefinitions.Delete(link.DefinitionIndex, true, true);
        LinksFor(doc).Remove(link);
        doc.Views.Redraw();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private List<ExcelLink> LinksFor(RhinoDoc doc)
    {
        EnsureLoaded(doc);
        return _linksByDocument[doc.RuntimeSerialNumber];
    }

    private void EnsureLoaded(RhinoDoc doc)
    {
        if (_linksByDocument.ContainsKey(doc.RuntimeSerialNumber))
        {
            return;
        }

        _linksByDocument[doc.RuntimeSerialNumber] = ReadPersistedLinks(doc);
    }

    private static List<ExcelLink> ReadPersistedLinks(RhinoDoc doc)
    {
        var links = new List<ExcelLink>();
        // Only instance references are scanned. Any other object carrying the key is ignored.
        foreach (var rhinoObject in doc.Objects.GetObjectList(DocumentObjectType.InstanceReference))
        {
            if (rhinoObject is not InstanceObject instance)
            {
                continue;
            }

            var json = instance.Attributes.GetUserString(MetadataKey);
            if (string.IsNullOrWhiteSpace(json))
            {
                continue;
            }

            try
            {
                var raw = JsonSerializer.Deserialize<PersistedLink>(json);
                // Only schema version 1 is understood. Null or other versions are skipped without
                // error.
                if (raw is null || raw.SchemaVersion != 1)
                {
                    continue;
                }

                // Persisted data holds only the range location, so the two numeric arrays and the
                // cell array start empty.
                var source = new ExcelRangeSnapshot(
                    ResolveWorkbookPath(doc, raw.WorkbookPath, raw.RelativeWorkbookPath),
                    raw.WorkbookName,
                    raw.SheetName,
                    raw.Address,
                    Array.Empty<double>(),
                    Array.Empty<double>(),
                    Array.Empty<ExcelCell>());

                links.Add(new ExcelLink
                {
                    Id = raw.Id,
                    Source = source,
                    DefinitionIndex = instance.InstanceDefinition.Index,
                    InstanceId = instance.Id
                });
            }
            catch (JsonException)
            {
                // Ignore malformed user data.
            }
        }

        return links;
    }

    private static void Persist(RhinoDoc doc, ExcelLink link)
    {
        // Persisting requires the instance to already be in the document. A missing Id raises an
        // exception instead of silently skipping.
        var obj = doc.Objects.FindId(link.InstanceId) ?? throw new InvalidOperationException("Could not find the ExcelWorks block instance to save its link metadata.");
        var relative = MakeRelativeWorkbookPath(doc, link.Source.WorkbookPath);
        var raw = new PersistedLink(1, link.Id, link.Source.WorkbookPath, relative, link.Source.WorkbookName, link.Source.SheetName, link.Source.Address);
        // The attributes are duplicated, edited, and written back through ModifyAttributes, since
        // the object's own attributes are not changed directly here.
        var attributes = obj.Attributes.Duplicate();
        attributes.SetUserString(MetadataKey, JsonSerializer.Serialize(raw));
        if (!doc.Objects.ModifyAttributes(obj, attributes, true))
        {
            throw new InvalidOperationException("Could not save the ExcelWorks link metadata into the Rhino model.");
        }
    }

    /// <summary>
    /// Returns null for an unsaved document, a non-rooted workbook path, or any path exception.
    /// Example: model in folder Models and workbook at Models/Data/t.xlsx gives Data/t.xlsx.
    /// </summary>
    private static string? MakeRelativeWorkbookPath(RhinoDoc doc, string workbookPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(doc.Path) || !Path.IsPathRooted(workbookPath))
            {
                return null;
            }

            var docFolder = Path.GetDirectoryName(doc.Path);
            return string.IsNullOrWhiteSpace(docFolder) ? null : Path.GetRelativePath(docFolder, workbookPath);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// An existing absolute path wins. Otherwise the relative path is combined with the model's
    /// folder, and if that file exists it is used. If neither exists, the stored absolute path is
    /// returned unchanged, which lets a model and workbook moved together still resolve.
    /// </summary>
    private static string ResolveWorkbookPath(RhinoDoc doc, string workbookPath, string? relativePath)
    {
        if (File.Exists(workbookPath) || string.IsNullOrWhiteSpace(relativePath) || string.IsNullOrWhiteSpace(doc.Path))
        {
            return workbookPath;
        }

        try
        {
            var docFolder = Path.GetDirectoryName(doc.Path);
            if (!string.IsNullOrWhiteSpace(docFolder))
            {
                var candidate = Path.GetFullPath(Path.Combine(docFolder, relativePath));
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }
        catch
        {
            // Preserve the stored absolute path if relative resolution fails.
        }

        return workbookPath;
    }

    /// <summary>
    /// Shape of the JSON stored under MetadataKey. Persist always writes SchemaVersion 1, matching
    /// the check in ReadPersistedLinks.
    /// </summary>
    private sealed record PersistedLink(
        int SchemaVersion,
        Guid Id,
        string WorkbookPath,
        string? RelativeWorkbookPath,
        string WorkbookName,
        string SheetName,
        string Address);
}
