/*
 * Gives exporters a common way to produce .xlsx files. A subclass calls CreateExcelPackageAsync
 * with a callback that fills a new EPPlus package, usually with AddHeader for row 1 and AddObjects
 * for the data rows below it. The finished workbook is turned into bytes and stored through the
 * temp-file cache under the FileToken of a new FileDto. That FileDto is returned, so the caller
 * can fetch the file by its token.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Localization;
using OfficeOpenXml;
using Zaltavan.EC.Shared;
using Zaltavan.EC.Storage;

namespace Zaltavan.EC.DataExporting.Excel.EpPlus
{
    /// <summary>Builds an .xlsx workbook with EPPlus and keeps it in the temp-file cache under the returned file's token.</summary>
    public abstract class EpPlusExcelExporterBase : ECAppService
    {
        private readonly ITempFileCacheManager _tempFileCacheManager;

        protected EpPlusExcelExporterBase(ITempFileCacheManager tempFileCacheManager)
        {
            _tempFileCacheManager = tempFileCacheManager;
        }

        protected async Task<FileDto> CreateExcelPackageAsync(string fileName, Action<ExcelPackage> creator)
        {
            // The cache key is the FileToken of this FileDto, so the DTO has to exist before
            // anything is stored.
            var file = new FileDto(fileName, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
            using (var excelPackage = new ExcelPackage())
            {
                creator(excelPackage);
                // The bytes are taken inside the using block, before the package is disposed. The
                // callback has already run, so every change it made is in the stored file.
                await _tempFileCacheManager.SetFileAsync(file.FileToken, excelPackage.GetAsByteArray());
            }
            return file;
        }

        /// <summary>Writes the headers, bold, in row 1.</summary>
        protected void AddHeader(ExcelWorksheet sheet, params string[] headerTexts)
        {
            // Header i goes to column i + 1, because EPPlus cells are 1-based: three texts fill
            // A1, B1 and C1.
            for (var i = 0; i < headerTexts.Length; i++)
            {
                sheet.Cells[1, i + 1].Value = headerTexts[i];
                sheet.Cells[1, i + 1].Style.Font.Bold = true;
            }
        }

        /// <summary>Writes one row per item from startRowIndex, one column per selector.</summary>
        protected void AddObjects<T>(ExcelWorksheet sheet, int startRowIndex, IList<T> items, params Func<T, object?>[] propertySelectors)
        {
            for (var i = 0; i < items.Count; i++)
            {
                for (var j = 0; j < propertySelectors.Length; j++)
                {
                    var value = propertySelectors[j](items[i]);
                    // A LocalizedString is written as its translated text, and any other value,
                    // null included, is written as it is. With startRowIndex 2, items[0] goes to
                    // row 2 and items[1] to row 3, and selector 0 fills column A.
                    sheet.Cells[i + startRowIndex, j + 1].Value = value is LocalizedString text ? text.Value : value;
                }
            }
        }
    }
}
