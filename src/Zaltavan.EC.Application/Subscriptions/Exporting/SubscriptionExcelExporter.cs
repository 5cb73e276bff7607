/*
 * Builds an Excel workbook with one sheet that lists subscriptions together with their user,
 * resource type, state, trial flag, dates and payment figures. The base class's
 * CreateExcelPackageAsync receives a timestamped file name and a callback that fills the package;
 * the temp file cache given to the base constructor stores the result behind the returned FileDto.
 * The callback writes localized headers, one row per subscription, and then formats the date
 * columns.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zaltavan.EC.Shared;
using Zaltavan.EC.Storage;
using Zaltavan.EC.DataExporting.Excel.EpPlus;

namespace Zaltavan.EC.Subscriptions.Exporting
{
    public class SubscriptionExcelExporter : EpPlusExcelExporterBase, ISubscriptionExcelExporter
    {
        private readonly ITempFileCacheManager _tempFileCacheManager;

        public SubscriptionExcelExporter(ITempFileCacheManager tempFileCacheManager) : base(tempFileCacheManager)
        {
            _tempFileCacheManager = tempFileCacheManager;

        }

        public virtual async Task<FileDto> ExportToFile(List<SubscriptionWithNavigationPropertiesDto> subscriptions)
        {
            // The name embeds the clock's time to the second, for example
            // subscriptions-yyyy-MM-dd-HH-mm-ss.xlsx, so exports made in different seconds get
            // different names.
            return await CreateExcelPackageAsync(
                "subscriptions-" + Clock.Now.ToString("yyyy-MM-dd-HH-mm-ss") + ".xlsx",
                excelPackage =>
                {

                    // The sheet is named after the localized "Subscriptions" text, so its name
                    // follows the current UI culture.
                    var sheet = excelPackage.Workbook.Worksheets.Add(L["Subscriptions"]);
                    sheet.OutLineApplyStyle = true;

                    // These 21 headers must stay in the same order as the 21 selectors in
                    // AddObjects below; the column numbers 6, 7, 13 and 14 used for date
                    // formatting depend on this order.
                    AddHeader(
                        sheet,
                        L["User"],
                        L["Name"],
                        L["ResourceType"],
                        L["State"],
                        L["IsInTrialPeriod"],
                        L["SubscriptionBeginDate"],
                        L["SubscriptionEndDate"],
                        L["Amount"],
                        L["TotalPaymentAmount"],
                        L["TotalPaymentValidDays"],
                        L["CumulativePaymentAmount"],
                        L["CumulativePaymentValidItems"],
                        L["CurrentCumulativePaymentBeginDate"],
                        L["CurrentCumulativePaymentEndDate"],
                        L["CurrentCumulativePaymentSpanDays"],
                        L["CurrentCumulativePaymentValidDays"],
                        L["CurrentCumulativePaymentValidDaysRemark"],
                        L["CurrentCumulativePaymentRefundableDays"],
                        L["CurrentCumulativePaymentRefundableDaysRemark"],
                        L["CurrentResourceDailyPrice"],
                        L["CurrentCumulativePaymentAmount"]
                        );

                    // Rows start at 2, under the header row. User joins Surname and Name with no
                    // separator. State uses a localization key built from the enum's integer, so a
                    // state of 2 reads "Enum:SubscriptionStatus:2". Nullable dates are converted
                    // to server local time and stay null when absent. Both money columns round to
                    // 4 decimals away from zero (1.23455 becomes 1.2346), and a missing daily
                    // price is written as 0.
                    AddObjects(
                        sheet, 2, subscriptions,
                        _ => _.AppUser.Surname + _.AppUser.Name,
                        _ => _.Subscription.Name,
                        _ => _.ResourceType.DisplayName,
                        _ => L[$"Enum:SubscriptionStatus:{(int)_.Subscription.State}"],
                        _ => _.Subscription.IsInTrialPeriod ? L["Yes"] : L["No"],
                        _ => _.Subscription.SubscriptionBeginDateUtc?.ToLocalTime(),
                        _ => _.Subscription.SubscriptionEndDateUtc?.ToLocalTime(),
                        _ => _.Subscription.Amount,
                        _ => _.TotalPaymentAmount,
                        _ => _.TotalValidDays,
                        _ => _.CumulativePaymentAmount,
                        _ => _.CumulativePaymentValidItems,
                        _ => _.CurrentCumulativePaymentBeginDate?.ToLocalTime(),
                        _ => _.CurrentCumulativePaymentEndDate?.ToLocalTime(),
                        _ => _.CurrentCumulativePaymentSpanDays,
                        _ => _.CurrentCumulativePaymentValidDaysBySubscriptionItems,
                        _ => _.CurrentCumulativePaymentValidDaysRemarkBySubscriptionItems,
                        _ => _.CurrentCumulativePaymentRefundableDaysBySubscriptionItems,
                        _ => _.CurrentCumulativePaymentRefundableDaysRemarkBySubscriptionItems,
                        _ => _.CurrentResourceDailyPrice.HasValue ? Math.Round(_.CurrentResourceDailyPrice.Value, 4, MidpointRounding.AwayFromZero) : decimal.Zero,
                        _ => Math.Round(_.CurrentCumulativePaymentAmountBySubscriptionItems, 4, MidpointRounding.AwayFromZero)
                        );


                    // EPPlus columns are 1-based; 6 and 7 hold the subscription begin and end
                    // dates, and 13 and 14 hold the current cumulative payment dates. The format
                    // controls how the date cells are displayed, and AutoFit then widens each
                    // column to fit its content.
                    var subscriptionBeginDateColumn = sheet.Column(6);
                    subscriptionBeginDateColumn.Style.Numberformat.Format = "yyyy-MM-dd HH:mm:ss";
                    subscriptionBeginDateColumn.AutoFit();

                    var subscriptionEndDateColumn = sheet.Column(7);
                    subscriptionEndDateColumn.Style.Numberformat.Format = "yyyy-MM-dd HH:mm:ss";
                    subscriptionEndDateColumn.AutoFit();

                    var currentCumulativePaymentBeginDateColumn = sheet.Column(13);
                    currentCumulativePaymentBeginDateColumn.Style.Numberformat.Format = "yyyy-MM-dd HH:mm:ss";
                    currentCumulativePaymentBeginDateColumn.AutoFit();

                    var currentCumulativePaymentEndDateColumn = sheet.Column(14);
                    currentCumulativePaymentEndDateColumn.Style.Numberformat.Format = "yyyy-MM-dd HH:mm:ss";
                    currentCumulativePaymentEndDateColumn.AutoFit();
                });
        }
    }
}
