/*
 * Builds the web host with its content root at the program's folder rather than the working
 * directory, registers and initializes ECWebModule, then serves requests.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Zaltavan.EC.Web;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});
builder.Services.AddApplication<ECWebModule>(builder.Configuration);

var app = builder.Build();
app.InitializeApplication();
app.Run();
