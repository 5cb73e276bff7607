/*
 * Turns four distributed subscription events into template-based text messages for a subscriber
 * and for that subscriber's contacts: created, extended, about to expire and expired. Each handler
 * opens its own non-transactional unit of work and reads provider settings. It then switches to
 * the event's tenant, applies the tenant's default culture and formats the values its template
 * needs. The created and extended handlers take names and phone numbers straight from the event,
 * while the two expiry handlers look up the student and the student's primary contacts by user id.
 * A message is sent only when the "EC.SmsSender.Enabled" setting is true and a per-event or
 * per-student flag allows it.
 */
using EasyAbp.Abp.TencentCloud.Common;
using EasyAbp.Abp.TencentCloud.Sms;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zaltavan.EC.Localization;
using Zaltavan.EC.Subscriptions;
using Zaltavan.School.Contacts;
using Zaltavan.School.Students;
using Volo.Abp.Application.Dtos;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Identity;
using Volo.Abp.Localization;
using Volo.Abp.Linq;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Settings;
using Volo.Abp.Sms;
using Volo.Abp.Threading;
using Volo.Abp.Uow;

namespace Zaltavan.EC.Notifications;

/// <summary>
/// Subscribed to four distributed event types as a transient service; each HandleEventAsync
/// overload below runs on its own and shares only the injected services, so a change to one message
/// flow does not reach the others.
/// </summary>
public class QCloudSubscriptionSmsSender
    : IDistributedEventHandler<SubscriptionCreatedEto>,
    IDistributedEventHandler<SubscriptionExtendedEto>,
    IDistributedEventHandler<SubscriptionWillExpireEto>,
    IDistributedEventHandler<SubscriptionExpiredEto>,
    ITransientDependency
{
    private readonly IRepository<IdentityUser, Guid> _appUserRepository;
    private readonly IStudentsAppService _studentsAppService;
    private readonly IContactPersonAppService _contactPersonAppService;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IStringLocalizer<ECResource> _localizer;
    private readonly ICurrentTenant _currentTenant;
    private readonly IAsyncQueryableExecuter _asyncExecuter;
    private readonly ISettingProvider _settingProvider;
    private readonly ISmsSender _smsSender;
    private readonly ILogger _logger;
    /// <summary>
    /// All collaborators come from dependency injection; the logger is typed to this class so its
    /// entries are categorized under it.
    /// </summary>
    public QCloudSubscriptionSmsSender(
        IRepository<IdentityUser, Guid> appUserRepository,
        IStudentsAppService studentsAppService,
        IContactPersonAppService contactPersonAppService,
        IStringLocalizer<ECResource> localizer,
        ICurrentTenant currentTenant,
        IAsyncQueryableExecuter asyncExecuter,
        IUnitOfWorkManager unitOfWorkManager,
        ISettingProvider settingProvider,
        ISmsSender smsSender,
        ILogger<QCloudSubscriptionSmsSender> logger)
    {
        _appUserRepository = appUserRepository;
        _studentsAppService = studentsAppService;
        _contactPersonAppService = contactPersonAppService;
        _localizer = localizer;
        _currentTenant = currentTenant;
        _asyncExecuter = asyncExecuter;
        _unitOfWorkManager = unitOfWorkManager;
        _settingProvider = settingProvider;
        _smsSender = smsSender;
        _logger = logger;
    }

    /// <summary>
    /// Sends "subscription created" messages: one to the subscriber's number and one per contact
    /// number carried on the event, each gated by the global enable setting and the event's
    /// IsSendSms flag.
    /// </summary>
    public async Task HandleEventAsync(SubscriptionCreatedEto eventData)
    {
        // requiresNew gives the handler its own unit of work whatever the caller has open; it is
        // completed only at the very end, so an exception from a send leaves it uncompleted when
        // the using disposes it.
        using var uow = _unitOfWorkManager.Begin(
            requiresNew: true, isTransactional: false
        );

        // These reads happen before the tenant switch below, so they resolve against whichever
        // tenant is current when the event arrives, not against eventData.TenantId.
        var secretId = await _settingProvider.GetOrNullAsync("Sms.TencentCloud.DefaultSecretId");
        var secretKey = await _settingProvider.GetOrNullAsync("Sms.TencentCloud.DefaultSecretKey");
        var appid = await _settingProvider.GetOrNullAsync("Sms.TencentCloud.DefaultSmsSdkAppid");
        var sign = await _settingProvider.GetOrNullAsync("Sms.TencentCloud.DefaultSign");

        AbpTencentCloudCommonOptions abpTencentCloudCommonOptions = new AbpTencentCloudCommonOptions();

        if (!string.IsNullOrEmpty(secretId))
        {
            abpTencentCloudCommonOptions.SecretId = secretId;
        }

        if (!string.IsNullOrEmpty(secretKey))
        {
            abpTencentCloudCommonOptions.SecretKey = secretKey;
        }

        AbpTencentCloudSmsOptions abpTencentCloudSmsOptions = new AbpTencentCloudSmsOptions();

        if (!string.IsNullOrEmpty(appid))
        {
            abpTencentCloudSmsOptions.DefaultSmsSdkAppid = appid;
        }
        if (!string.IsNullOrEmpty(sign))
        {
            abpTencentCloudSmsOptions.DefaultSign = sign;
        }

        // Inside this block setting reads and localization resolve for the event's tenant;
        // disposing the scope restores the previous tenant.
        using (_currentTenant.Change(eventData.TenantId))
        {
            string? phoneNumber = eventData.SubscriberPhoneNumber;

            string? subscriberFullName = eventData.SubscriberFullName;

            var contactPeoplePhoneNumbers = eventData.ContactPeoplePhoneNumbers;

            // The default-language setting is read as "culture;uiCulture", and a null setting
            // falls back to zh-Hans for both. For "en;en-GB" the split gives cultureName "en" and
            // uiCultureName "en-GB"; a value with no semicolon, such as "en", leaves both at
            // zh-Hans.
            var defaultLanguage = await _settingProvider.GetOrNullAsync(LocalizationSettingNames.DefaultLanguage);
            if (defaultLanguage == null)
            {
                defaultLanguage = "zh-Hans;zh-Hans";
            }
            String cultureName = "zh-Hans";
            String uiCultureName = "zh-Hans";
            var languageParts = defaultLanguage.Split(";");
            if (languageParts.Length > 1)
            {
                cultureName = defaultLanguage.Split(';')[0];
                uiCultureName = defaultLanguage.Split(';')[1];
            }
            // The culture is switched before any lookup or formatting, so the "Xyuan" entry,
            // ToString("N2") and the date patterns below all follow the tenant's language.
            CultureHelper.Use(cultureName, uiCultureName);

            // The localized "Xyuan" entry is a composite format whose first placeholder receives
            // the amount. With CostAmount 1234.5 and a culture that uses comma grouping, N2 yields
            // "1,234.50", which is then inserted into that format.
            var costAmountFormat = _localizer["Xyuan"];
            var costAmountString = string.Format(costAmountFormat, eventData.CostAmount.ToString("N2"));

            // A null PaidTime, BeginDate or EndDate yields a null string here; the null-forgiving
            // operators in the parameter arrays below do not replace it.
            var paidTimeString = eventData.PaidTime?.ToString("MM/dd HH:mm");

            var resourceName = eventData.ResourceName;

            var beginDateString = eventData.BeginDate?.ToString("yyyy-MM-dd");

            var endDateString = eventData.EndDate?.ToString("yyyy-MM-dd");

            // Defaults to false, so no message of any kind is sent unless the setting is
            // explicitly turned on.
            var smsSenderEnabled = await _settingProvider.GetAsync("EC.SmsSender.Enabled", false);

            // Template choice is last-write-wins: a ByTimes subscription takes the ByTimes
            // template even when IsOneTimeOneDaySubscription is also true, because that check runs
            // second.
            var toSubscriberTemplateId = await _settingProvider.GetOrNullAsync("EC.SmsSender.Subscription.CreatedToSubscriberTemplateId");
            if (eventData.IsOneTimeOneDaySubscription)
            {
                toSubscriberTemplateId = await _settingProvider.GetOrNullAsync("EC.SmsSender.Subscription.OneTimeOneDay.CreatedToSubscriberTemplateId");
            }
            if (eventData.SubscriptionType == SubscriptionType.ByTimes)
            {
                toSubscriberTemplateId = await _settingProvider.GetOrNullAsync("EC.SmsSender.Subscription.CreatedToSubscriberTemplateId_ByTimes");
            }

            // The subscriber message needs the global switch, a non-empty phone number and the
            // event's IsSendSms flag; if any of these fails, only this message is skipped and the
            // contact messages below are still considered.
            if (smsSenderEnabled && !string.IsNullOrEmpty(phoneNumber) && eventData.IsSendSms)
            {
                // Numbers without the +86 prefix get it prepended, so "13800000000" becomes
                // "+8613800000000"; a number already starting with "+86" is left unchanged.
                if (!phoneNumber.StartsWith("+86"))
                {
                    phoneNumber = "+86" + phoneNumber;
                }

                _logger.LogInformation($"Tenant {eventData.TenantId} with template id {toSubscriberTemplateId}, the phone number is {phoneNumber} {subscriberFullName} {paidTimeString} {resourceName} {beginDateString} {endDateString} {costAmountString} {DateTime.Now}");
                // The template id and the ordered parameter array travel as message properties.
                // The template fills its slots by position, so the array order must stay aligned
                // with the configured template.
                var smsMsg = new SmsMessage(phoneNumber, "placeholder");
                smsMsg.Properties.Add("TemplateID", toSubscriberTemplateId);
                // Here the one-day case is tested first, so for the parameter array it takes
                // precedence over ByTimes, the reverse of the template selection above.
                if (eventData.IsOneTimeOneDaySubscription)
                {
                    smsMsg.Properties.Add("TemplateParamSet", new string[] { subscriberFullName!, paidTimeString!, resourceName!, costAmountString!});
                }
                else if (eventData.SubscriptionType == SubscriptionType.ByTimes)
                {
                    // For counted subscriptions the fourth value joins count and unit name with no
                    // separator, so 10 and "sessions" give "10sessions".
                    smsMsg.Properties.Add("TemplateParamSet", new string[] { subscriberFullName!, paidTimeString!, resourceName!, eventData.Count + eventData.MeasureUnitName!, costAmountString!});
                }
                else
                {
                    smsMsg.Properties.Add("TemplateParamSet", new string[] { subscriberFullName!, paidTimeString!, resourceName!, beginDateString!, endDateString!, costAmountString! });
                }

                // Sends are awaited one at a time; an exception here stops the remaining sends and
                // skips completion of the unit of work.
                await _smsSender.SendAsync(smsMsg);
                _logger.LogInformation($"Tenant {eventData.TenantId}, sent a {nameof(SubscriptionCreatedEto)} sms for {subscriberFullName} with phone number {phoneNumber} items on {DateTime.Now}");
            }

            // The contact template follows the same override order as the subscriber template:
            // base first, then one-day, then ByTimes last.
            var toContactsTemplateId = await _settingProvider.GetOrNullAsync("EC.SmsSender.Subscription.CreatedToSubscriberContactPersonTemplateId");
            if (eventData.IsOneTimeOneDaySubscription)
            {
                toContactsTemplateId = await _settingProvider.GetOrNullAsync("EC.SmsSender.Subscription.OneTimeOneDay.CreatedToSubscriberContactPersonTemplateId");
            }
            if (eventData.SubscriptionType == SubscriptionType.ByTimes)
            {
                toContactsTemplateId = await _settingProvider.GetOrNullAsync("EC.SmsSender.Subscription.CreatedToSubscriberContactPersonTemplateId_ByTimes");
            }

            // Contacts are tried only when the event lists at least one number; each number gets
            // its own message with the same parameters as the subscriber message.
            if (smsSenderEnabled && contactPeoplePhoneNumbers.Count > 0 && eventData.IsSendSms)
            {
                // Insert +86 if any number missing
                for (int idx = 0; idx < contactPeoplePhoneNumbers.Count; idx++)
                {
                    // Prefixing is done in place on the list taken from the event, before the send
                    // loop, so every number sent starts with "+86".
                    if (!contactPeoplePhoneNumbers[idx].StartsWith("+86"))
                    {
                        contactPeoplePhoneNumbers[idx] = "+86" + contactPeoplePhoneNumbers[idx];
                    }
                }
                foreach(var contactPersonPhoneNumber in contactPeoplePhoneNumbers)
                {
                    _logger.LogInformation($"Tenant {eventData.TenantId} with template id {toContactsTemplateId}, the phone number is {phoneNumber} {subscriberFullName} {paidTimeString} {resourceName} {beginDateString} {endDateString} {costAmountString} {DateTime.Now}");
                    var smsMsg = new SmsMessage(contactPersonPhoneNumber, "placeholder");
                    smsMsg.Properties.Add("TemplateID", toContactsTemplateId);
                    if (eventData.IsOneTimeOneDaySubscription)
                    {
                        smsMsg.Properties.Add("TemplateParamSet", new string[] { subscriberFullName!, paidTimeString!, resourceName!, costAmountString! });
                    }
                    else if (eventData.SubscriptionType == SubscriptionType.ByTimes)
                    {
                        smsMsg.Properties.Add("TemplateParamSet", new string[] { subscriberFullName!, paidTimeString!, resourceName!, eventData.Count + eventData.MeasureUnitName!, costAmountString! });
                    }
                    else
                    {
                        smsMsg.Properties.Add("TemplateParamSet", new string[] { subscriberFullName!, paidTimeString!, resourceName!, beginDateString!, endDateString!, costAmountString! });
                    }

                    await _smsSender.SendAsync(smsMsg);
                    _logger.LogInformation($"Tenant {eventData.TenantId}, sent a {nameof(SubscriptionCreatedEto)} sms for {subscriberFullName} with contact person {contactPersonPhoneNumber} items on {DateTime.Now}");
                }
            }
        }

        // Reached only when every send above returned without throwing; it runs after the tenant
        // scope has been restored.
        await uow.CompleteAsync();
    }


    /// <summary>
    /// Sends "subscription extended" messages with the same gating as the created handler; a
    /// negative CostAmount selects the rollback templates instead of the normal extended ones.
    /// </summary>
    public async Task HandleEventAsync(SubscriptionExtendedEto eventData)
    {
        using var uow = _unitOfWorkManager.Begin(
            requiresNew: true, isTransactional: false
        );

        var secretId = await _settingProvider.GetOrNullAsync("Sms.TencentCloud.DefaultSecretId");
        var secretKey = await _settingProvider.GetOrNullAsync("Sms.TencentCloud.DefaultSecretKey");
        var appid = await _settingProvider.GetOrNullAsync("Sms.TencentCloud.DefaultSmsSdkAppid");
        var sign = await _settingProvider.GetOrNullAsync("Sms.TencentCloud.DefaultSign");

        AbpTencentCloudCommonOptions abpTencentCloudCommonOptions = new AbpTencentCloudCommonOptions();

        if (!string.IsNullOrEmpty(secretId))
        {
            abpTencentCloudCommonOptions.SecretId = secretId;
        }

        if (!string.IsNullOrEmpty(secretKey))
        {
            abpTencentCloudCommonOptions.SecretKey = secretKey;
        }

        AbpTencentCloudSmsOptions abpTencentCloudSmsOptions = new AbpTencentCloudSmsOptions();

        if (!string.IsNullOrEmpty(appid))
        {
            abpTencentCloudSmsOptions.DefaultSmsSdkAppid = appid;
        }
        if (!string.IsNullOrEmpty(sign))
        {
            abpTencentCloudSmsOptions.DefaultSign = sign;
        }

        // Same tenant scoping as the created handler: settings and localizer inside this block use
        // eventData.TenantId.
        using (_currentTenant.Change(eventData.TenantId))
        {
            string? phoneNumber = eventData.SubscriberPhoneNumber;

            string? subscriberFullName = eventData.SubscriberFullName;

            var contactPeoplePhoneNumbers = eventData.ContactPeoplePhoneNumbers;

            var defaultLanguage = await _settingProvider.GetOrNullAsync(LocalizationSettingNames.DefaultLanguage);
            if (defaultLanguage == null)
            {
                defaultLanguage = "zh-Hans;zh-Hans";
            }
            String cultureName = "zh-Hans";
            String uiCultureName = "zh-Hans";
            var languageParts = defaultLanguage.Split(";");
            if (languageParts.Length > 1)
            {
                cultureName = defaultLanguage.Split(';')[0];
                uiCultureName = defaultLanguage.Split(';')[1];
            }
            CultureHelper.Use(cultureName, uiCultureName);

            var costAmountFormat = _localizer["Xyuan"];
            // Math.Abs keeps the shown amount positive for rollbacks: CostAmount -200 is shown as
            // "200.00" inside the localized format, while the sign still drives the template
            // choice below.
            var costAmountString = string.Format(costAmountFormat, Math.Abs(eventData.CostAmount).ToString("N2"));

            var paidTimeString = eventData.PaidTime?.ToString("MM/dd HH:mm");

            var resourceName = eventData.ResourceName;

            var beginDateString = eventData.BeginDate?.ToString("yyyy-MM-dd");

            var endDateString = eventData.EndDate?.ToString("yyyy-MM-dd");

            var smsSenderEnabled = await _settingProvider.GetAsync("EC.SmsSender.Enabled", false);

            var toSubscriberTemplateId = await _settingProvider.GetOrNullAsync("EC.SmsSender.Subscription.ExtendedToSubscriberTemplateId");
            // Order matters: a negative amount switches to the rollback template, but a ByTimes
            // subscription then overrides it, so a ByTimes rollback uses the ByTimes extended
            // template.
            if (eventData.CostAmount < 0)
            {
                toSubscriberTemplateId = await _settingProvider.GetOrNullAsync("EC.SmsSender.Subscription.RollbackExtendedToSubscriberTemplateId");
            }
            if (eventData.SubscriptionType == SubscriptionType.ByTimes)
            {
                toSubscriberTemplateId = await _settingProvider.GetOrNullAsync("EC.SmsSender.Subscription.ExtendedToSubscriberTemplateId_ByTimes");
            }

            if (smsSenderEnabled && !string.IsNullOrEmpty(phoneNumber) && eventData.IsSendSms)
            {
                if (!phoneNumber.StartsWith("+86"))
                {
                    phoneNumber = "+86" + phoneNumber;
                }

                _logger.LogInformation($"Tenant {eventData.TenantId} with template id {toSubscriberTemplateId}, the phone number is {phoneNumber} {subscriberFullName} {paidTimeString} {resourceName} {beginDateString} {endDateString} {costAmountString} {DateTime.Now}");
                var smsMsg = new SmsMessage(phoneNumber, "placeholder");
                smsMsg.Properties.Add("TemplateID", toSubscriberTemplateId);
                // Unlike the created handler, the resource name comes before the paid time here,
                // and the counted value is built from AddedCount rather than Count, again with no
                // separator before the unit name.
                if (eventData.SubscriptionType == SubscriptionType.ByTimes)
                {
                    smsMsg.Properties.Add("TemplateParamSet", new string[] { subscriberFullName!, resourceName!, paidTimeString!, eventData.AddedCount + eventData.MeasureUnitName!, costAmountString!});
                }
                else
                {
                    smsMsg.Properties.Add("TemplateParamSet", new string[] { subscriberFullName!, resourceName!, paidTimeString!, beginDateString!, endDateString!, costAmountString! });
                }

                await _smsSender.SendAsync(smsMsg);
                _logger.LogInformation($"Tenant {eventData.TenantId}, sent a {nameof(SubscriptionExtendedEto)} sms for {subscriberFullName} with phone number {phoneNumber} on {DateTime.Now}");
            }

            // Same selection order for contacts: extended, then rollback when CostAmount is
            // negative, then ByTimes overriding both.
            var toContactsTemplateId = await _settingProvider.GetOrNullAsync("EC.SmsSender.Subscription.ExtendedToSubscriberContactPersonTemplateId");
            if (eventData.CostAmount < 0)
            {
                toContactsTemplateId = await _settingProvider.GetOrNullAsync("EC.SmsSender.Subscription.RollbackExtendedToSubscriberContactPersonTemplateId");
            }
            if (eventData.SubscriptionType == SubscriptionType.ByTimes)
            {
                toContactsTemplateId = await _settingProvider.GetOrNullAsync("EC.SmsSender.Subscription.ExtendedToSubscriberContactPersonTemplateId_ByTimes");
            }

            // Same in-place "+86" prefixing and per-contact send loop as the created handler,
            // using the extended contact template.
            if (smsSenderEnabled && contactPeoplePhoneNumbers.Count > 0 && eventData.IsSendSms)
            {
                // Insert +86 if any number missing
                for (int idx = 0; idx < contactPeoplePhoneNumbers.Count; idx++)
                {
                    if (!contactPeoplePhoneNumbers[idx].StartsWith("+86"))
                    {
                        contactPeoplePhoneNumbers[idx] = "+86" + contactPeoplePhoneNumbers[idx];
                    }
                }
                foreach (var contactPersonPhoneNumber in contactPeoplePhoneNumbers)
                {
                    _logger.LogInformation($"Tenant {eventData.TenantId} with template id {toContactsTemplateId}, the phone number is {phoneNumber} {subscriberFullName} {paidTimeString} {resourceName} {beginDateString} {endDateString} {costAmountString} {DateTime.Now}");
                    var smsMsg = new SmsMessage(contactPersonPhoneNumber, "placeholder");
                    smsMsg.Properties.Add("TemplateID", toContactsTemplateId);
                    if (eventData.SubscriptionType == SubscriptionType.ByTimes)
                    {
                        smsMsg.Properties.Add("TemplateParamSet", new string[] { subscriberFullName!, resourceName!, paidTimeString!, eventData.AddedCount + eventData.MeasureUnitName!, costAmountString! });
                    }
                    else
                    {
                        smsMsg.Properties.Add("TemplateParamSet", new string[] { subscriberFullName!, resourceName!, paidTimeString!, beginDateString!, endDateString!, costAmountString! });
                    }

                    await _smsSender.SendAsync(smsMsg);
                    _logger.LogInformation($"Tenant {eventData.TenantId}, sent a {nameof(SubscriptionExtendedEto)} sms for {subscriberFullName} with contact person phone number {contactPersonPhoneNumber} on {DateTime.Now}");
                }
            }
        }

        await uow.CompleteAsync();
    }

    /// <summary>
    /// Sends "subscription will expire" notices. Recipients come from the student linked to
    /// eventData.UserId rather than from the event, and sending depends only on that student's
    /// IsActive flag.
    /// </summary>
    public async Task HandleEventAsync(SubscriptionWillExpireEto eventData)
    {
        using var uow = _unitOfWorkManager.Begin(
            requiresNew: true, isTransactional: false
        );

        var secretId = await _settingProvider.GetOrNullAsync("Sms.TencentCloud.DefaultSecretId");
        var secretKey = await _settingProvider.GetOrNullAsync("Sms.TencentCloud.DefaultSecretKey");
        var appid = await _settingProvider.GetOrNullAsync("Sms.TencentCloud.DefaultSmsSdkAppid");
        var sign = await _settingProvider.GetOrNullAsync("Sms.TencentCloud.DefaultSign");

        AbpTencentCloudCommonOptions abpTencentCloudCommonOptions = new AbpTencentCloudCommonOptions();

        if (!string.IsNullOrEmpty(secretId))
        {
            abpTencentCloudCommonOptions.SecretId = secretId;
        }

        if (!string.IsNullOrEmpty(secretKey))
        {
            abpTencentCloudCommonOptions.SecretKey = secretKey;
        }

        AbpTencentCloudSmsOptions abpTencentCloudSmsOptions = new AbpTencentCloudSmsOptions();

        if (!string.IsNullOrEmpty(appid))
        {
            abpTencentCloudSmsOptions.DefaultSmsSdkAppid = appid;
        }
        if (!string.IsNullOrEmpty(sign))
        {
            abpTencentCloudSmsOptions.DefaultSign = sign;
        }

        using (_currentTenant.Change(eventData.TenantId))
        {
            // With these starting values a Guid.Empty user id leads to no send: the empty phone
            // fails the IsNullOrEmpty check and the contact list stays empty.
            string? phoneNumber = string.Empty;

            string? subscriberFullName = string.Empty;

            bool isSendSms = false;

            List<string?> contactPeoplePhoneNumbers = new List<string?>();

            if (eventData.UserId != Guid.Empty)
            {
                // If no student is found, phone and name become null and isSendSms stays false, so
                // neither message goes out.
                var student = await _studentsAppService.GetByUserAsync(eventData.UserId);

                phoneNumber = student?.PhoneNumber;

                subscriberFullName = student?.FullName;

                // Get contract people's phone numbers if any
                if (student != null)
                {
                    isSendSms = student.IsActive;

                    // Only primary contacts are requested, as one page starting at zero with the
                    // largest result count the framework allows; contacts beyond that page are
                    // never seen.
                    var contactPeople = await _contactPersonAppService.GetListAsync(
                        new GetContactPersonsInput
                        {
                            StudentId = student.Id,
                            IsPrimary = true,
                            SkipCount = 0,
                            MaxResultCount = LimitedResultRequestDto.MaxMaxResultCount
                        }
                    );

                    foreach (var person in contactPeople.Items)
                    {
                        // Blank contact numbers are dropped, and AddIfNotContains stops a number
                        // shared by two contacts from producing two messages.
                        if (!string.IsNullOrEmpty(person.ContactPerson.PhoneNumber))
                        {
                            contactPeoplePhoneNumbers.AddIfNotContains(person.ContactPerson.PhoneNumber);
                        }
                    }
                }


            }


            // Same "culture;uiCulture" parsing and zh-Hans fallback as the other handlers, applied
            // before the day text is localized.
            var defaultLanguage = await _settingProvider.GetOrNullAsync(LocalizationSettingNames.DefaultLanguage);
            if (defaultLanguage == null)
            {
                defaultLanguage = "zh-Hans;zh-Hans";
            }
            String cultureName = "zh-Hans";
            String uiCultureName = "zh-Hans";
            var languageParts = defaultLanguage.Split(";");
            if (languageParts.Length > 1)
            {
                cultureName = defaultLanguage.Split(';')[0];
                uiCultureName = defaultLanguage.Split(';')[1];
            }
            CultureHelper.Use(cultureName, uiCultureName);

            var resourceName = eventData.ResourceName;
            // The "XDay" entry is formatted with the remaining-day count as its argument under the
            // culture just applied, giving the day phrase placed in the template.
            var subscriptionRemainingDaysString = _localizer["XDay", eventData.SubscriptionRemainingDays];

            var smsSenderEnabled = await _settingProvider.GetAsync("EC.SmsSender.Enabled", false);

            var toSubscriberTemplateId = await _settingProvider.GetOrNullAsync("EC.SmsSender.Subscription.SubscriptionWillExpireNotifyToSubscriberTemplateId");
            // Gated by the student's IsActive instead of an event flag, along with the global
            // switch and a non-empty number.
            if (smsSenderEnabled && !string.IsNullOrEmpty(phoneNumber) && isSendSms)
            {
                if (!phoneNumber.StartsWith("+86"))
                {
                    phoneNumber = "+86" + phoneNumber;
                }

                _logger.LogInformation($"Tenant {eventData.TenantId} with template id {toSubscriberTemplateId}, the phone number is {phoneNumber} {subscriberFullName} {resourceName} {subscriptionRemainingDaysString} {DateTime.Now}");
                var smsMsg = new SmsMessage(phoneNumber, "placeholder");
                smsMsg.Properties.Add("TemplateID", toSubscriberTemplateId);

                // Three positional values: full name, resource name and the localized
                // remaining-days text.
                smsMsg.Properties.Add("TemplateParamSet", new string[] { subscriberFullName!, resourceName!, subscriptionRemainingDaysString! });

                await _smsSender.SendAsync(smsMsg);
                _logger.LogInformation($"Tenant {eventData.TenantId}, sent a {nameof(SubscriptionWillExpireEto)} sms for {subscriberFullName} with phone number {phoneNumber} items on {DateTime.Now}");
            }

            var toContactsTemplateId = await _settingProvider.GetOrNullAsync("EC.SmsSender.Subscription.SubscriptionWillExpireNotifyToSubscriberParentsTemplateId");
            // Only students found above can fill this list, so it is empty, and the block is
            // skipped, when the user id is empty or no student matched.
            if (smsSenderEnabled && contactPeoplePhoneNumbers.Count > 0 && isSendSms)
            {
                // Insert +86 if any number missing
                for (int idx = 0; idx < contactPeoplePhoneNumbers.Count; idx++)
                {
                    // Every entry was checked as non-empty when collected, so StartsWith runs on
                    // real strings here.
                    if (!contactPeoplePhoneNumbers[idx].StartsWith("+86"))
                    {
                        contactPeoplePhoneNumbers[idx] = "+86" + contactPeoplePhoneNumbers[idx];
                    }
                }
                foreach (var contactPersonPhoneNumber in contactPeoplePhoneNumbers)
                {
                    _logger.LogInformation($"Tenant {eventData.TenantId} with template id {toContactsTemplateId}, the phone number is {phoneNumber} {subscriberFullName} {resourceName} {subscriptionRemainingDaysString} {DateTime.Now}");
                    var smsMsg = new SmsMessage(contactPersonPhoneNumber, "placeholder");
                    smsMsg.Properties.Add("TemplateID", toContactsTemplateId);
                    smsMsg.Properties.Add("TemplateParamSet", new string[] { subscriberFullName!, resourceName!, subscriptionRemainingDaysString! });

                    await _smsSender.SendAsync(smsMsg);
                    _logger.LogInformation($"Tenant {eventData.TenantId}, sent a {nameof(SubscriptionWillExpireEto)} sms for {subscriberFullName} with contact person {contactPersonPhoneNumber} items on {DateTime.Now}");
                }
            }
        }

        await uow.CompleteAsync();
    }

    /// <summary>
    /// Sends "subscription expired" notices. Recipients are resolved as in the will-expire handler,
    /// but sending needs the event's IsSendSms and, when a student is found, the student's IsActive
    /// as well.
    /// </summary>
    public async Task HandleEventAsync(SubscriptionExpiredEto eventData)
    {
        using var uow = _unitOfWorkManager.Begin(
            requiresNew: true, isTransactional: false
        );

        var secretId = await _settingProvider.GetOrNullAsync("Sms.TencentCloud.DefaultSecretId");
        var secretKey = await _settingProvider.GetOrNullAsync("Sms.TencentCloud.DefaultSecretKey");
        var appid = await _settingProvider.GetOrNullAsync("Sms.TencentCloud.DefaultSmsSdkAppid");
        var sign = await _settingProvider.GetOrNullAsync("Sms.TencentCloud.DefaultSign");

        AbpTencentCloudCommonOptions abpTencentCloudCommonOptions = new AbpTencentCloudCommonOptions();

        if (!string.IsNullOrEmpty(secretId))
        {
            abpTencentCloudCommonOptions.SecretId = secretId;
        }

        if (!string.IsNullOrEmpty(secretKey))
        {
            abpTencentCloudCommonOptions.SecretKey = secretKey;
        }

        AbpTencentCloudSmsOptions abpTencentCloudSmsOptions = new AbpTencentCloudSmsOptions();

        if (!string.IsNullOrEmpty(appid))
        {
            abpTencentCloudSmsOptions.DefaultSmsSdkAppid = appid;
        }
        if (!string.IsNullOrEmpty(sign))
        {
            abpTencentCloudSmsOptions.DefaultSign = sign;
        }

        // Student and contact lookups below run inside the event's tenant scope, so they search
        // that tenant's data.
        using (_currentTenant.Change(eventData.TenantId))
        {
            string? phoneNumber = string.Empty;

            string? subscriberFullName = string.Empty;

            var isSendSms = eventData.IsSendSms;

            List<string?> contactPeoplePhoneNumbers = new List<string?>();

            if (eventData.UserId != Guid.Empty)
            {
                var student = await _studentsAppService.GetByUserAsync(eventData.UserId);

                phoneNumber = student?.PhoneNumber;

                subscriberFullName = student?.FullName;

                // Get contract people's phone numbers if any
                if (student != null)
                {
                    // Both flags must hold: an event with IsSendSms true for an inactive student
                    // gives false. When no student is found the event flag stays, but the phone is
                    // null and the contact list empty, so nothing is sent.
                    isSendSms = isSendSms && student.IsActive;
                    var contactPeople = await _contactPersonAppService.GetListAsync(
                       new GetContactPersonsInput
                       {
                           StudentId = student.Id,
                           IsPrimary = true,
                           SkipCount = 0,
                           MaxResultCount = LimitedResultRequestDto.MaxMaxResultCount
                       }
                   );

                    foreach (var person in contactPeople.Items)
                    {
                        if (!string.IsNullOrEmpty(person.ContactPerson.PhoneNumber))
                        {
                            contactPeoplePhoneNumbers.AddIfNotContains(person.ContactPerson.PhoneNumber);
                        }
                    }
                }

                
            }


            var defaultLanguage = await _settingProvider.GetOrNullAsync(LocalizationSettingNames.DefaultLanguage);
            if (defaultLanguage == null)
            {
                defaultLanguage = "zh-Hans;zh-Hans";
            }
            String cultureName = "zh-Hans";
            String uiCultureName = "zh-Hans";
            var languageParts = defaultLanguage.Split(";");
            if (languageParts.Length > 1)
            {
                cultureName = defaultLanguage.Split(';')[0];
                uiCultureName = defaultLanguage.Split(';')[1];
            }
            CultureHelper.Use(cultureName, uiCultureName);

            var resourceName = eventData.ResourceName;
            // ExpiringDateTime is not nullable, so this always yields a date-only string; the time
            // of day is dropped.
            var expiringDateTimeString = eventData.ExpiringDateTime.ToString("yyyy-MM-dd");

            var smsSenderEnabled = await _settingProvider.GetAsync("EC.SmsSender.Enabled", false);

            // A single template per audience; expiry has no one-day, ByTimes or rollback variants.
            var toSubscriberTemplateId = await _settingProvider.GetOrNullAsync("EC.SmsSender.Subscription.SubscriptionExpiredNotifyToSubscriberTemplateId");
            if (smsSenderEnabled && !string.IsNullOrEmpty(phoneNumber) && isSendSms)
            {
                if (!phoneNumber.StartsWith("+86"))
                {
                    phoneNumber = "+86" + phoneNumber;
                }

                _logger.LogInformation($"Tenant {eventData.TenantId} with template id {toSubscriberTemplateId}, the phone number is {phoneNumber} {subscriberFullName} {resourceName} {expiringDateTimeString} {DateTime.Now}");
                var smsMsg = new SmsMessage(phoneNumber, "placeholder");
                smsMsg.Properties.Add("TemplateID", toSubscriberTemplateId);

                smsMsg.Properties.Add("TemplateParamSet", new string[] { subscriberFullName!, resourceName!, expiringDateTimeString! });

                await _smsSender.SendAsync(smsMsg);
                _logger.LogInformation($"Tenant {eventData.TenantId}, sent a {nameof(SubscriptionExpiredEto)} sms for {subscriberFullName} with phone number {phoneNumber} items on {DateTime.Now}");
            }

            var toContactsTemplateId = await _settingProvider.GetOrNullAsync("EC.SmsSender.Subscription.SubscriptionExpiredNotifyToSubscriberParentsTemplateId");
            // Contact messages reuse the subscriber's name, the resource and the expiry date,
            // after the same in-place "+86" prefixing.
            if (smsSenderEnabled && contactPeoplePhoneNumbers.Count > 0 && isSendSms)
            {
                // Insert +86 if any number missing
                for (int idx = 0; idx < contactPeoplePhoneNumbers.Count; idx++)
                {
                    if (!contactPeoplePhoneNumbers[idx].StartsWith("+86"))
                    {
                        contactPeoplePhoneNumbers[idx] = "+86" + contactPeoplePhoneNumbers[idx];
                    }
                }
                foreach (var contactPersonPhoneNumber in contactPeoplePhoneNumbers)
                {
                    _logger.LogInformation($"Tenant {eventData.TenantId} with template id {toContactsTemplateId}, the phone number is {phoneNumber} {subscriberFullName} {resourceName} {expiringDateTimeString} {DateTime.Now}");
                    var smsMsg = new SmsMessage(contactPersonPhoneNumber, "placeholder");
                    smsMsg.Properties.Add("TemplateID", toContactsTemplateId);
                    smsMsg.Properties.Add("TemplateParamSet", new string[] { subscriberFullName!, resourceName!, expiringDateTimeString! });

                    await _smsSender.SendAsync(smsMsg);
                    _logger.LogInformation($"Tenant {eventData.TenantId}, sent a {nameof(SubscriptionExpiredEto)} sms for {subscriberFullName} with contact person {contactPersonPhoneNumber} items on {DateTime.Now}");
                }
            }
        }

        // Reached only when all sends succeeded; it completes the handler's own non-transactional
        // unit of work.
        await uow.CompleteAsync();
    }
}
