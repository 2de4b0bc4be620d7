/*
 * Flattens a list of part batches into one new list of parts, either all of them or only those not
 * marked complete, in batch order.
 */
using System.Collections.Generic;
using System.Linq;
using Uploader.Models;

namespace Uploader.Services;

internal static class FilePartBatchListExtensions
{
    public static List<FilePart> GetAllParts(this List<FilePartBatch> filePartBatches)
    {
        return filePartBatches.SelectMany(batch => batch.Parts).ToList();
    }   
    
    public static List<FilePart> GetPendingParts(this List<FilePartBatch> filePartBatches)
    {
        return filePartBatches.SelectMany(batch => batch.Parts.Where(part => !part.IsComplete)).ToList();
    }
}
