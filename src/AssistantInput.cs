/*
 * Plain data types with public fields and no behavior: text parts with a sheet, a start and end
 * and a column span, files grouping those parts, file details with sheets and pages, numbered
 * source citations with snippets, sheet previews, and the result of reading one file, which
 * carries a hash, a length, write ticks and per-sheet previews.
 */
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace Misavex
{
    sealed class AssistantInputPart { public string sheet, text; public int start, end, first_column, last_column; }
    sealed class AssistantInputFile { public string name; public AssistantInputPart[] parts; }
    sealed class AssistantInputFileInfo
    {
        public string name, unit;
        public string[] sheets;
        public int[] pages;
        public int start, end;
    }
    sealed class AssistantFileSource
    {
        public string name, unit, sheet, ref_id, snippet;
        public int number, start, end, first_column, last_column;
        public bool excerpt;
    }
    sealed class AssistantSheetPreview
    {
        /// <summary>
        /// Each preview row is its own string array, so rows may differ in length;
        /// preview_start_column is kept beside the rows, not inside them.
        /// </summary>
        public string name; public bool hidden, oversized; public int rows, columns, preview_start_column; public string[][] preview;
        public AssistantInputPart[] parts;
    }
    sealed class AssistantFileRead
    {
        public string unit, error, sha256;
        public long source_length, source_write_ticks;
        public int[] textless_pages;
        public AssistantInputPart[] parts;
        public AssistantSheetPreview[] sheets;
    }
}
