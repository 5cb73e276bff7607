// Stand-in for ABP's SMS abstraction (Volo.Abp.Sms) and EasyAbp's Tencent Cloud SMS options: Tencent Cloud
// cannot be reached from here, so the sender writes each message (phone number, template id, parameters)
// to the log.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Sms
{
    public class SmsMessage
    {
        public string PhoneNumber { get; }
        public string Text { get; }
        public IDictionary<string, object?> Properties { get; } = new Dictionary<string, object?>();

        public SmsMessage(string phoneNumber, string text)
        {
            PhoneNumber = phoneNumber;
            Text = text;
        }
    }

    public interface ISmsSender
    {
        Task SendAsync(SmsMessage smsMessage);
    }

    public class LoggingSmsSender : ISmsSender, ITransientDependency
    {
        private readonly ILogger<LoggingSmsSender> _logger;

        public LoggingSmsSender(ILogger<LoggingSmsSender> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Nothing is sent in this stub, unlike Tencent Cloud's sender. Only the phone number,
        /// template id and parameters are logged; the message Text is never logged, and the
        /// parameters show only when they are a sequence of strings.
        /// </summary>
        public Task SendAsync(SmsMessage smsMessage)
        {
            smsMessage.Properties.TryGetValue("TemplateID", out var templateId);
            smsMessage.Properties.TryGetValue("TemplateParamSet", out var parameters);
            _logger.LogInformation("SMS to {PhoneNumber}, template {TemplateId}, parameters [{Parameters}]",
                smsMessage.PhoneNumber, templateId, string.Join(", ", (parameters as IEnumerable<string>) ?? Enumerable.Empty<string>()));
            return Task.CompletedTask;
        }
    }
}

namespace EasyAbp.Abp.TencentCloud.Common
{
    public class AbpTencentCloudCommonOptions
    {
        public string? SecretId { get; set; }
        public string? SecretKey { get; set; }
    }
}

namespace EasyAbp.Abp.TencentCloud.Sms
{
    public class AbpTencentCloudSmsOptions
    {
        public string? DefaultSmsSdkAppid { get; set; }
        public string? DefaultSign { get; set; }
    }
}
