// Stand-in for ABP's ASP.NET Core MVC integration (Volo.Abp.AspNetCore.Mvc): sign-in by the X-User
// header, a unit of work per request (completed when the action succeeds), the HTTP answers for ABP's
// exceptions ({"error":{"message":...}} with 400, 401, 403 or 404) and files for remote stream content.
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.Application;
using Volo.Abp.Authorization;
using Volo.Abp.Content;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Modularity;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Volo.Abp.AspNetCore.Mvc
{
    [DependsOn(typeof(AbpDddApplicationModule))]
    public class AbpAspNetCoreMvcModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddControllers(options =>
            {
                options.Filters.Add<AbpExceptionFilter>();
                options.Filters.Add<AbpUnitOfWorkActionFilter>();
                options.Filters.Add<RemoteStreamContentResultFilter>();
            });
            context.Services.AddAuthentication(HeaderUserAuthenticationHandler.SchemeName)
                .AddScheme<AuthenticationSchemeOptions, HeaderUserAuthenticationHandler>(HeaderUserAuthenticationHandler.SchemeName, null);
        }
    }

    public class AbpUnitOfWorkActionFilter : IAsyncActionFilter
    {
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var unitOfWorkManager = context.HttpContext.RequestServices.GetRequiredService<IUnitOfWorkManager>();
            if (unitOfWorkManager.Current != null)
            {
                await next();
                return;
            }

            // Every action gets a unit of work with default options here. ABP makes it
            // transactional for requests other than GET and HEAD, and skips actions whose
            // UnitOfWork attribute is disabled.
            using var uow = unitOfWorkManager.Begin();
            var result = await next();
            if (result.Exception == null || result.ExceptionHandled)
            {
                await uow.CompleteAsync();
            }
        }
    }

    public class AbpExceptionFilter : IAsyncExceptionFilter
    {
        public Task OnExceptionAsync(ExceptionContext context)
        {
            var exception = context.Exception;
            var services = context.HttpContext.RequestServices;
            // ABP answers UserFriendlyException and its other business exceptions with 403, and
            // its validation exception with 400. Here the first gives 400 and the second falls
            // through to 500.
            var statusCode = exception switch
            {
                AbpAuthorizationException => services.GetRequiredService<ICurrentUser>().IsAuthenticated
                    ? StatusCodes.Status403Forbidden
                    : StatusCodes.Status401Unauthorized,
                EntityNotFoundException => StatusCodes.Status404NotFound,
                UserFriendlyException => StatusCodes.Status400BadRequest,
                _ => StatusCodes.Status500InternalServerError
            };

            var logger = services.GetRequiredService<ILogger<AbpExceptionFilter>>();
            if (statusCode == StatusCodes.Status500InternalServerError)
            {
                logger.LogError(exception, "{Message}", exception.Message);
            }
            else
            {
                logger.LogWarning("{Status}: {Message}", statusCode, exception.Message);
            }

            var message = statusCode == StatusCodes.Status500InternalServerError
                ? "An internal error occurred during your request!"
                : exception.Message;
            context.Result = new ObjectResult(new { error = new { message } }) { StatusCode = statusCode };
            context.ExceptionHandled = true;
            return Task.CompletedTask;
        }
    }

    public class RemoteStreamContentResultFilter : IAsyncResultFilter
    {
        public Task OnResultExecutionAsync(ResultExecutingContext context, ResultExecutionDelegate next)
        {
            if (context.Result is ObjectResult { Value: IRemoteStreamContent content })
            {
                context.Result = new FileStreamResult(content.GetStream(), content.ContentType)
                {
                    FileDownloadName = content.FileName
                };
            }
            return next();
        }
    }
}
