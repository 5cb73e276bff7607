/*
 * Sends SMS notifications through Tencent Cloud when a subscription item is consumed, or when a
 * consumption is undone, by handling both events from the ABP distributed event bus. Each handler
 * opens its own non-transactional unit of work and switches to the event's tenant. It then looks
 * up the consuming student and that student's primary contact persons, and applies the tenant's
 * default-language setting so that localized strings and number formats follow it. From the event
 * it builds a positional template parameter list and sends one message to the student and one to
 * each collected contact phone number. A message goes out only if the global SMS switch is on, the
 * event asks for SMS and the student is active. Template ids come from settings, and count-based
 * subscriptions read a separate "_ByTimes" key.
 */
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Sms;
using Microsoft.Extensions.Localization;
using Zaltavan.EC.Localization;
using Volo.Abp.Settings;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Validation.StringValues;
using Zaltavan.School.Students;
using Volo.Abp.Localization;
using Zaltavan.EC.Subscriptions;
using Microsoft.Extensions.Options;
using EasyAbp.Abp.TencentCloud.Common;
using EasyAbp.Abp.TencentCloud.Sms;
using Volo.Abp.Uow;
using Zaltavan.School.Settings;
using Zaltavan.School.Contacts;
using Volo.Abp.Application.Dtos;
using Zaltavan.EC.Settings;
using Volo.Abp.Linq;
using Volo.Abp.Authorization;

namespace Zaltavan.EC.Notifications
{
    /// <summary>
    /// Registered as transient, so each event delivery gets a fresh instance. The two handlers
    /// share no state beyond the injected services.
    /// </summary>
    public class QCloudSubscriptionItemSmsSender :
       IDistributedEventHandler<SubscriptionItemConsumedEto>,
       IDistributedEventHandler<SubscriptionItemUndoConsumeEto>, ITransientDependency
    {

        private readonly ISubscriptionItemRepository _subscriptionItemRepository;
        private readonly IRepository<IdentityUser, Guid> _appUserRepository;
        /// <summary>
        /// Resolves the consuming user's id to a student record, which supplies the phone number,
        /// full name, active flag and id used for the contact lookup.
        /// </summary>
        private readonly IStudentsAppService _studentsAppService;
        /// <summary>
        /// Supplies the primary contact persons whose phone numbers get a separate copy of the
        /// notification.
        /// </summary>
        private readonly IContactPersonAppService _contactPersonAppService;
        /// <summary>
        /// Resolves the "XHours" and "XDays" format strings in whatever culture CultureHelper.Use
        /// has set earlier in the handler.
        /// </summary>
        private readonly IStringLocalizer<ECResource> _localizer;
        private readonly ICurrentTenant _currentTenant;
        private readonly IAsyncQueryableExecuter _asyncExecuter;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        /// <summary>
        /// Read inside the tenant scope for language, switch and template-id settings, so
        /// tenant-level values apply where defined.
        /// </summary>
        private readonly ISettingProvider _settingProvider;
        /// <summary>
        /// Receives messages whose text is a fixed string. The values that vary travel in the
        /// "TemplateID" and "TemplateParamSet" entries of the message Properties.
        /// </summary>
        private readonly ISmsSender _smsSender;
        private readonly ILogger _logger;
        /// <summary>
        /// Dependencies are supplied by the ABP container.
        /// </summary>
        public QCloudSubscriptionItemSmsSender(
            ISubscriptionItemRepository subscriptionItemRepository,
            IRepository<IdentityUser, Guid> appUserRepository,
            IStudentsAppService studentsAppService,
            IContactPersonAppService contactPersonAppService,
            IStringLocalizer<ECResource> localizer,
            ICurrentTenant currentTenant,
            IAsyncQueryableExecuter asyncExecuter,
            IUnitOfWorkManager unitOfWorkManager,
            ISettingProvider settingProvider,
            ISmsSender smsSender,
            ILogger<QCloudSubscriptionItemSmsSender> logger
            )
        {


            _subscriptionItemRepository = subscriptionItemRepository;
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
        /// Notifies the student and their primary contacts that a subscription item was used. The
        /// parameters describe either a count-based use (consumed and remaining counts) or a period
        /// (hours or days, start, end and price).
        /// </summary>
        public async Task HandleEventAsync(SubscriptionItemConsumedEto eventData)
        {
            // requiresNew gives this handler its own unit of work, separate from any ambient one.
            // It is completed only after every send has finished, so an exception from a lookup or
            // a send leaves it uncompleted.
            using var uow = _unitOfWorkManager.Begin(requiresNew: true, isTransactional: false);


            var secretId = await _settingProvider.GetOrNullAsync("Sms.TencentCloud.DefaultSecretId");
            var secretKey = await _settingProvider.GetOrNullAsync("Sms.TencentCloud.DefaultSecretKey");
            var appid = await _settingProvider.GetOrNullAsync("Sms.TencentCloud.DefaultSmsSdkAppid");
            var sign = await _settingProvider.GetOrNullAsync("Sms.TencentCloud.DefaultSign");


            var abpTencentCloudCommonOptions = new AbpTencentCloudCommonOptions();
            if (!string.IsNullOrEmpty(secretId))
            {
                abpTencentCloudCommonOptions.SecretId = secretId;
            }

            if (!string.IsNullOrEmpty(secretKey))
            {
                abpTencentCloudCommonOptions.SecretKey = secretKey;
            }

            var abpTencentCloudSmsOptions = new AbpTencentCloudSmsOptions();
            if (!string.IsNullOrEmpty(appid))
            {
                abpTencentCloudSmsOptions.DefaultSmsSdkAppid = appid;
            }
            if (!string.IsNullOrEmpty(sign))
            {
                abpTencentCloudSmsOptions.DefaultSign = sign;
            }

            // Everything inside this scope, including the student and contact lookups and the
            // later settings reads, runs against the tenant that raised the event.
            using (_currentTenant.Change(eventData.TenantId))
            {
                // Copied into a local because an inactive student can turn it off below, without
                // changing the event.
                var isSendSms = eventData.IsSendSms;
                string phoneNumber = string.Empty;
                string subscriberFullName = string.Empty;
                List<string> contactPeoplePhoneNumbers = new List<string>();

                // With an empty consumer id no lookup happens. The phone number stays empty and
                // the contact list stays empty, so neither send block below runs.
                if (eventData.ConsumerId != Guid.Empty)
                {
                    var student = await _studentsAppService.GetByUserAsync(eventData.ConsumerId);

                    // A student that is not found leaves both values null. The IsNullOrEmpty check
                    // on the phone number later stops the subscriber send in that case.
                    phoneNumber = student?.PhoneNumber;
                    subscriberFullName = student?.FullName;


                    if (student != null)
                    {
                        // An inactive student suppresses both the subscriber message and every
                        // contact message, because both send blocks test isSendSms.
                        if (!student.IsActive)
                        {
                            isSendSms = false;
                        }

                        // Asks for primary contacts only, in a single page sized to the
                        // framework's maximum result count, starting at the first item.
                        var contactPersons = await _contactPersonAppService.GetListAsync(new GetContactPersonsInput()
                        {
                            StudentId = student.Id,
                            IsPrimary = true,
                         
                            SkipCount = 0,
                            MaxResultCount = LimitedResultRequestDto.MaxMaxResultCount
                        });



                        foreach (var contactPerson in contactPersons.Items)
                        {
                            // Contacts without a phone number are skipped. Duplicates are dropped
                            // by comparing the raw strings, before any "+86" prefix is added.
                            if (!string.IsNullOrEmpty(contactPerson.ContactPerson.PhoneNumber))
                            {
                                contactPeoplePhoneNumbers.AddIfNotContains(contactPerson.ContactPerson.PhoneNumber);
                            }

                        }

                    }
                }



                var defaultLangString = await _settingProvider.GetOrNullAsync(LocalizationSettingNames.DefaultLanguage);
                // With no default-language setting, both cultures fall back to zh-Hans.
                if (defaultLangString == null)
                {
                    defaultLangString = "zh-Hans;zh-Hans";
                }


                string culture = "zh-Hans";
                string uiCulture = "zh-Hans";
                // The setting is read as "culture;uiCulture". For example, "en;en-GB" gives
                // culture "en" and UI culture "en-GB". A value with no semicolon, such as "en",
                // splits into one part, so both cultures stay zh-Hans.
                if (defaultLangString.Split(";").Length > 1)
                {
                    culture = defaultLangString.Split(";")[0];
                    uiCulture = defaultLangString.Split(";")[1];

                }
                // Must come before the localizer lookups and the "N2" price formatting that
                // follow, since both depend on the current culture.
                CultureHelper.Use(culture, uiCulture);



                string hourString = _localizer["XHours"];
                string dayString = _localizer["XDays"];
                string periodString = string.Empty;

                // Only Duration and TrainingDay modes fill periodString. Any other mode leaves it
                // empty, and it is still passed as a template parameter. For example, a slot from
                // 09:00 to 10:30 gives TotalHours 1.5, which Math.Round keeps as 1.5 and formats
                // into the "XHours" string.
                if (eventData.ConsumingMode == SubscriptionConsumingMode.Duration)
                {
                    periodString = string.Format(hourString, Math.Round((eventData.EndTime - eventData.StartTime).TotalHours, 2));
                }
                if (eventData.ConsumingMode == SubscriptionConsumingMode.TrainingDay)
                {
                    periodString = string.Format(dayString, Math.Round((eventData.EndTime - eventData.StartTime).TotalDays, 2));
                }

                // Times are converted to the server's local time zone and printed without a year.
                // For example, 3 March 14:05:09 becomes "03-03 14:05:09". A null ConsumedDateTime
                // yields a null parameter.
                string? consumedDateTimeString = eventData.ConsumedDateTime?.ToLocalTime().ToString("MM-dd HH:mm:ss");

                string resourceName = eventData.ResourceName;

                string startTimeString = eventData.StartTime.ToLocalTime().ToString("MM-dd HH:mm");
                string endTimeString = eventData.EndTime.ToLocalTime().ToString("MM-dd HH:mm");
                // "N2" uses the culture set above. For example, 1234.5 becomes "1,234.50" under
                // zh-Hans. A null price stays null.
                string? amountString = eventData.Price?.ToString("N2");


                // Master switch, off unless the setting is present and true.
                var smsSenderEnabled = await _settingProvider.GetAsync<bool>("EC.SmsSender.Enabled", false);
                string consumedNotifyToSubscriberTemplateId = await _settingProvider.GetOrNullAsync("EC.SmsSender.Subscription.SubscriptionItem.ConsumedNotifyToSubscriberTemplateId");

                // Count-based subscriptions swap in the "_ByTimes" template. If that key is unset,
                // the template id becomes null, even when the general key has a value.
                if (eventData.SubscriptionType == SubscriptionType.Number)
                {
                    consumedNotifyToSubscriberTemplateId = await _settingProvider.GetOrNullAsync("EC.SmsSender.Subscription.SubscriptionItem.ConsumedNotifyToSubscriberTemplateId_ByTimes");
                }
                

                if (smsSenderEnabled && !string.IsNullOrEmpty(phoneNumber) && isSendSms)
                {
                    // Numbers without a country prefix are treated as mainland numbers. For
                    // example, "13800000000" is sent as "+8613800000000". Numbers already starting
                    // with "+86" are left as they are.
                    if (!phoneNumber.StartsWith("+86"))
                    {
                        phoneNumber = "+86" + phoneNumber;
                    }

                    _logger.LogInformation($"Tenant {eventData.TenantId} with template id {consumedNotifyToSubscriberTemplateId}, the phone number is {phoneNumber} {subscriberFullName} {consumedDateTimeString} {resourceName} {startTimeString} {endTimeString} {amountString} {DateTime.Now}");
                    var sms = new SmsMessage(phoneNumber, "placeholder");
                    sms.Properties.Add("TemplateID", consumedNotifyToSubscriberTemplateId);
                    if (eventData.SubscriptionType == SubscriptionType.Number)
                    {
                        // Five positional values: name, resource, consumed time, and the consumed
                        // and remaining counts, each with the unit appended without a space (2 and
                        // "h" become "2h"). The order must match the placeholders of the
                        // configured template.
                        sms.Properties.Add("TemplateParamSet", new string[] { subscriberFullName, resourceName, consumedDateTimeString, eventData.ConsumedCount.ToString() + eventData.MeasureUnit, eventData.RemainingCount.ToString() + eventData.MeasureUnit });
                    }
                    else
                    {
                        // Seven positional values for period-based subscriptions, in the order the
                        // configured template expects.
                        sms.Properties.Add("TemplateParamSet", new string[] { subscriberFullName, resourceName, consumedDateTimeString, periodString, startTimeString, endTimeString, amountString });

                    }


                    await _smsSender.SendAsync(sms);

                    _logger.LogInformation($"Tenant {eventData.TenantId}, sent a {nameof(SubscriptionItemConsumedEto)} sms for {subscriberFullName} with phone number {phoneNumber} items on {DateTime.Now}");
                }

                // Contacts get their own template keys, so the parent-facing wording is configured
                // apart from the subscriber's.
                var toContactsTemplateId = await _settingProvider.GetOrNullAsync("EC.SmsSender.Subscription.SubscriptionItem.ConsumedNotifyToSubscriberParentsTemplateId");
                if (eventData.SubscriptionType == SubscriptionType.Number)
                {
                    toContactsTemplateId = await _settingProvider.GetOrNullAsync("EC.SmsSender.Subscription.SubscriptionItem.ConsumedNotifyToSubscriberParentsTemplateId_ByTimes");
                }

                // Same gates as the subscriber message, except that it depends on collected
                // contact numbers rather than the student's own phone.
                if (smsSenderEnabled && contactPeoplePhoneNumbers.Count > 0 && isSendSms)
                {
                    // Prefixes in place, so the foreach below and its log lines see the "+86"
                    // form.
                    for (int i = 0; i < contactPeoplePhoneNumbers.Count; i++)
                    {
                        if (!contactPeoplePhoneNumbers[i].StartsWith("+86"))
                        {
                            contactPeoplePhoneNumbers[i] = "+86" + contactPeoplePhoneNumbers[i];
                        }
                    }

                    // Sends one message per number, one after another. A failing send throws out
                    // of the handler before the remaining numbers are tried.
                    foreach (var contactPersonPhoneNumber in contactPeoplePhoneNumbers)
                    {
                        _logger.LogInformation($"Tenant {eventData.TenantId} with template id {toContactsTemplateId}, the phone number is {phoneNumber} {subscriberFullName} {consumedDateTimeString} {resourceName} {startTimeString} {endTimeString} {amountString} {DateTime.Now}");
                        var sms = new SmsMessage(contactPersonPhoneNumber, "placeholder");
                        sms.Properties.Add("TemplateID", toContactsTemplateId);

                        // Uses the same parameter layouts as the subscriber message, under the
                        // contact template id.
                        if (eventData.SubscriptionType == SubscriptionType.Number)
                        {
                            sms.Properties.Add("TemplateParamSet", new string[] { subscriberFullName, resourceName, consumedDateTimeString, eventData.ConsumedCount.ToString() + eventData.MeasureUnit, eventData.RemainingCount.ToString() + eventData.MeasureUnit });
                        }
                        else
                        {
                            sms.Properties.Add("TemplateParamSet", new string[] { subscriberFullName, resourceName, consumedDateTimeString, periodString, startTimeString, endTimeString, amountString });
                        }
                        
                        await _smsSender.SendAsync(sms);

                        _logger.LogInformation($"Tenant {eventData.TenantId}, sent a {nameof(SubscriptionItemConsumedEto)} sms for {subscriberFullName} with contact person {contactPersonPhoneNumber} items on {DateTime.Now}");

                    }
                }


            }


            // Reached only after all lookups and sends have succeeded.
            await uow.CompleteAsync();
        }

        /// <summary>
        /// Notifies the student and their primary contacts that an earlier consumption was
        /// reversed. It follows the same lookup, culture, gating and prefixing steps as the
        /// consumed handler, but with its own template keys and parameter lists.
        /// </summary>
        public async Task HandleEventAsync(SubscriptionItemUndoConsumeEto eventData)
        {
            // Uses its own non-transactional unit of work, completed only at the end of the
            // method.
            using var uow = _unitOfWorkManager.Begin(requiresNew: true, isTransactional: false);

            var secretId = await _settingProvider.GetOrNullAsync("Sms.TencentCloud.DefaultSecretId");
            var secretKey = await _settingProvider.GetOrNullAsync("Sms.TencentCloud.DefaultSecretKey");
            var appid = await _settingProvider.GetOrNullAsync("Sms.TencentCloud.DefaultSmsSdkAppid");
            var sign = await _settingProvider.GetOrNullAsync("Sms.TencentCloud.DefaultSign");


            var abpTencentCloudCommonOptions = new AbpTencentCloudCommonOptions();
            if (!string.IsNullOrEmpty(secretId))
            {
                abpTencentCloudCommonOptions.SecretId = secretId;
            }

            if (!string.IsNullOrEmpty(secretKey))
            {
                abpTencentCloudCommonOptions.SecretKey = secretKey;
            }

            var abpTencentCloudSmsOptions = new AbpTencentCloudSmsOptions();
            if (!string.IsNullOrEmpty(appid))
            {
                abpTencentCloudSmsOptions.DefaultSmsSdkAppid = appid;
            }
            if (!string.IsNullOrEmpty(sign))
            {
                abpTencentCloudSmsOptions.DefaultSign = sign;
            }

            // The lookups and settings reads below are scoped to the event's tenant.
            using (_currentTenant.Change(eventData.TenantId))
            {
                var isSendSms = eventData.IsSendSms;
                string phoneNumber = string.Empty;
                string subscriberFullName = string.Empty;
                List<string> contactPeoplePhoneNumbers = new List<string>();

                if (eventData.ConsumerId != Guid.Empty)
                {
                    // The same student lookup as the consumed handler. A missing student leaves
                    // the phone null, and then nothing is sent to anyone.
                    var student = await _studentsAppService.GetByUserAsync(eventData.ConsumerId);

                    phoneNumber = student?.PhoneNumber;
                    subscriberFullName = student?.FullName;


                    if (student != null)
                    {
                        // An inactive student blocks both the subscriber and the contact messages.
                        if (!student.IsActive)
                        {
                            isSendSms = false;
                        }

                        // Only primary contacts are requested, in one maximum-size page.
                        var contactPersons = await _contactPersonAppService.GetListAsync(new GetContactPersonsInput()
                        {
                            StudentId = student.Id,
                            IsPrimary = true,

                            SkipCount = 0,
                            MaxResultCount = LimitedResultRequestDto.MaxMaxResultCount
                        });



                        foreach (var contactPerson in contactPersons.Items)
                        {
                            if (!string.IsNullOrEmpty(contactPerson.ContactPerson.PhoneNumber))
                            {
                                contactPeoplePhoneNumbers.AddIfNotContains(contactPerson.ContactPerson.PhoneNumber);
                            }

                        }

                    }
                }


                var defaultLangString = await _settingProvider.GetOrNullAsync(LocalizationSettingNames.DefaultLanguage);
                if (defaultLangString == null)
                {
                    defaultLangString = "zh-Hans;zh-Hans";
                }


                string culture = "zh-Hans";
                string uiCulture = "zh-Hans";
                // Same "culture;uiCulture" parsing as above. A value without a semicolon keeps
                // zh-Hans.
                if (defaultLangString.Split(";").Length > 1)
                {
                    culture = defaultLangString.Split(";")[0];
                    uiCulture = defaultLangString.Split(";")[1];

                }
                // Sets the culture used by the "N2" price format below.
                CultureHelper.Use(culture, uiCulture);



                string hourString = _localizer["XHours"];
                string dayString = _localizer["XDays"];
                string periodString = string.Empty;

                // ChangedTime appears only in the log lines. The messages carry the original
                // consumption time.
                string changedTimeString = eventData.ChangedTime.ToLocalTime().ToString("MM-dd HH:mm:ss");

                string consumedTimeString = eventData.ConsumedDateTime.ToLocalTime().ToString("MM-dd HH:mm:ss");

                string resourceName = eventData.ResourceName;

                // Start and end are nullable on this event, so a missing value yields null here.
                string? startTimeString =  eventData.StartTime?.ToLocalTime().ToString("MM-dd HH:mm");
                string? endTimeString = eventData.EndTime?.ToLocalTime().ToString("MM-dd HH:mm");

                string? amountString = eventData.Price?.ToString("N2");


                var smsSenderEnabled = await _settingProvider.GetAsync<bool>("EC.SmsSender.Enabled", false);
                string undoConsumeNotifyToSubscriberTemplateId = await _settingProvider.GetOrNullAsync("EC.SmsSender.Subscription.SubscriptionItem.UndoConsumeNotifyToSubscriberTemplateId");

                // Count-based subscriptions read the "_ByTimes" undo template key instead, and a
                // missing key gives a null id.
                if (eventData.SubscriptionType == SubscriptionType.Number)
                {
                    undoConsumeNotifyToSubscriberTemplateId = await _settingProvider.GetOrNullAsync("EC.SmsSender.Subscription.SubscriptionItem.UndoConsumeNotifyToSubscriberTemplateId_ByTimes");
                }

                if (smsSenderEnabled && !string.IsNullOrEmpty(phoneNumber) && isSendSms)
                {
                    // Same mainland prefixing as in the consumed handler.
                    if (!phoneNumber.StartsWith("+86"))
                    {
                        phoneNumber = "+86" + phoneNumber;
                    }

                    _logger.LogInformation($"Tenant {eventData.TenantId} with template id {undoConsumeNotifyToSubscriberTemplateId}, the phone number is {phoneNumber} {subscriberFullName} {changedTimeString} {resourceName} {startTimeString} {endTimeString} {amountString} {DateTime.Now}");
                    var sms = new SmsMessage(phoneNumber, "placeholder");
                    sms.Properties.Add("TemplateID", undoConsumeNotifyToSubscriberTemplateId);

                    if (eventData.SubscriptionType == SubscriptionType.Number)
                    {
                        // Eight positional values for count-based undo. MeasureUnit appears on its
                        // own as well as appended to the consumed and remaining counts, and Remark
                        // is passed through from the event. The order must match the configured
                        // template.
                        sms.Properties.Add("TemplateParamSet", new string[] { subscriberFullName, resourceName, eventData.MeasureUnit, consumedTimeString,
                            eventData.Remark,eventData.ConsumedCount.ToString() + eventData.MeasureUnit, eventData.MeasureUnit, eventData.RemainingCount.ToString() + eventData.MeasureUnit});
                    }
                    else
                    {
                        // Five values for the other subscription types: name, resource,
                        // consumption time, remark and the formatted price.
                        sms.Properties.Add("TemplateParamSet", new string[] { subscriberFullName, resourceName, consumedTimeString, eventData.Remark, amountString });
                    }

                
                        await _smsSender.SendAsync(sms);

                    _logger.LogInformation($"Tenant {eventData.TenantId}, sent a {nameof(SubscriptionItemUndoConsumeEto)} sms for {subscriberFullName} with phone number {phoneNumber} items on {DateTime.Now}");
                }

                // Separate template keys for contacts on undo, again with a "_ByTimes" variant.
                var toContactsTemplateId = await _settingProvider.GetOrNullAsync("EC.SmsSender.Subscription.SubscriptionItem.UndoConsumeNotifyToSubscriberParentsTemplateId");
                if (eventData.SubscriptionType == SubscriptionType.Number)
                {
                    toContactsTemplateId = await _settingProvider.GetOrNullAsync("EC.SmsSender.Subscription.SubscriptionItem.UndoConsumeNotifyToSubscriberParentsTemplateId_ByTimes");
                }

                if (smsSenderEnabled && contactPeoplePhoneNumbers.Count > 0 && isSendSms)
                {
                    // Adds the "+86" prefix in place before sending.
                    for (int i = 0; i < contactPeoplePhoneNumbers.Count; i++)
                    {
                        if (!contactPeoplePhoneNumbers[i].StartsWith("+86"))
                        {
                            contactPeoplePhoneNumbers[i] = "+86" + contactPeoplePhoneNumbers[i];
                        }
                    }

                    foreach (var contactPersonPhoneNumber in contactPeoplePhoneNumbers)
                    {
                        _logger.LogInformation($"Tenant {eventData.TenantId} with template id {toContactsTemplateId}, the phone number is {phoneNumber} {subscriberFullName} {changedTimeString} {resourceName} {startTimeString} {endTimeString} {amountString} {DateTime.Now}");
                        var sms = new SmsMessage(contactPersonPhoneNumber, "placeholder");
                        sms.Properties.Add("TemplateID", toContactsTemplateId);

                        if (eventData.SubscriptionType == SubscriptionType.Number)
                        {
                            // Eleven positional values for count-based undo messages to contacts.
                            // This layout differs from the subscriber's eight, so the contact
                            // template must expect exactly this order.
                            sms.Properties.Add("TemplateParamSet", new string[] { subscriberFullName, subscriberFullName, resourceName, eventData.MeasureUnit, consumedTimeString,
                            eventData.Remark,eventData.ConsumedCount.ToString() + eventData.MeasureUnit, eventData.MeasureUnit,eventData.RemainingCount.ToString() + eventData.MeasureUnit,eventData.MeasureUnit,eventData.ResourceName });
                        }
                        else
                        {
                            // The non-count layout matches the subscriber's five values.
                            sms.Properties.Add("TemplateParamSet", new string[] { subscriberFullName, resourceName, consumedTimeString, eventData.Remark, amountString });
                        }
                        
                        // Sent one number at a time. An exception stops the loop and skips
                        // completion of the unit of work.
                        await _smsSender.SendAsync(sms);

                        _logger.LogInformation($"Tenant {eventData.TenantId}, sent a {nameof(SubscriptionItemUndoConsumeEto)} sms for {subscriberFullName} with contact person {contactPersonPhoneNumber} items on {DateTime.Now}");

                    }
                }


            }


            // Completes the unit of work once every send has returned.
            await uow.CompleteAsync();

        }
    }
}
