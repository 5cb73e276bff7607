/*
 * Builds and initializes the web application module the way the program does, with the default
 * language setting given as a "culture;uiCulture" pair. The test passes if startup does not throw.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Zaltavan.EC.Web;

namespace Zaltavan.EC.Tests
{
    public class ProgramStartTests
    {
        /// <summary>Started as Program.cs starts it, with the language setting as a "culture;uiCulture" pair.</summary>
        [Fact]
        public void The_program_starts_with_a_culture_pair()
        {
            var builder = WebApplication.CreateBuilder();
            builder.Configuration["ConnectionStrings:Default"] = "Data Source=:memory:";
            // The two parts are the culture and the UI culture, separated by a semicolon.
            builder.Configuration["Settings:Abp.Localization.DefaultLanguage"] = "en-GB;en-US";
            builder.Services.AddApplication<ECWebModule>(builder.Configuration);

            using var app = builder.Build();
            // Initialization is where configured modules and settings are applied, so this call is
            // what exercises the pair.
            app.InitializeApplication();
        }
    }
}
