// Stand-in for ABP's Volo.Abp.AspNetCore.Mvc (auto API controllers, exception answers, a unit of work per request)
// and for the sign-in service (a plain bearer scheme whose token is the id of a user the users stand-in knows).
using System.Reflection;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Modularity;
using Volo.Abp.Security.Claims;
using Volo.Abp.Uow;

namespace Volo.Abp.Security.Claims
{
    /// <summary>The request's user; outside a request, the principal set with <see cref="Change"/>.</summary>
    public class HttpContextCurrentPrincipalAccessor : ICurrentPrincipalAccessor, ISingletonDependency
    {
        private static readonly AsyncLocal<ClaimsPrincipal> Scoped = new();
        private readonly IHttpContextAccessor _httpContextAccessor;
        public HttpContextCurrentPrincipalAccessor(IHttpContextAccessor httpContextAccessor) { _httpContextAccessor = httpContextAccessor; }
        public ClaimsPrincipal Principal => Scoped.Value ?? _httpContextAccessor.HttpContext?.User;
        public IDisposable Change(ClaimsPrincipal principal)
        {
            var parent = Scoped.Value;
            Scoped.Value = principal;
            return new DisposeAction(() => Scoped.Value = parent);
        }
    }

    /// <summary>Finds the claims of a user id; the users stand-in provides it.</summary>
    public interface IUserClaimsSource { Task<ClaimsPrincipal> FindPrincipalAsync(Guid userId); }
}

namespace Volo.Abp.Validation
{
    public class AbpValidationException : AbpException
    {
        public IList<System.ComponentModel.DataAnnotations.ValidationResult> ValidationErrors { get; } = new List<System.ComponentModel.DataAnnotations.ValidationResult>();
        public AbpValidationException(string message = null) : base(message ?? "Your request is not valid!") { }
    }
}

namespace Volo.Abp.AspNetCore.Mvc
{
    public class BearerUserIdHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        public const string SchemeName = "Bearer";
        private readonly IUserClaimsSource _users;
        public BearerUserIdHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, IUserClaimsSource users)
            : base(options, logger, encoder) { _users = users; }

        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            var header = Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return AuthenticateResult.NoResult();
            if (!Guid.TryParse(header.Substring(7).Trim(), out var userId)) return AuthenticateResult.Fail("The bearer token is not a user id.");
            var principal = await _users.FindPrincipalAsync(userId);
            return principal == null ? AuthenticateResult.Fail("Unknown user.") : AuthenticateResult.Success(new AuthenticationTicket(principal, SchemeName));
        }
    }

    /// <summary>Serves every enabled application service as a controller.</summary>
    public class AppServiceControllerFeatureProvider : ControllerFeatureProvider
    {
        protected override bool IsController(TypeInfo typeInfo) => AppServiceConvention.IsRemoteService(typeInfo);
    }

    public class AppServiceConvention : IApplicationModelConvention
    {
        public static bool IsRemoteService(Type type) =>
            type.IsClass && type.IsPublic && !type.IsAbstract && !type.IsGenericType && typeof(IApplicationService).IsAssignableFrom(type)
            && (type.GetCustomAttributes<RemoteServiceAttribute>(true).FirstOrDefault()?.IsEnabled ?? true);

        private static readonly string[] VerbPrefixes = { "GetList", "GetAll", "Get", "Put", "Update", "Delete", "Remove", "Post", "Create", "Add", "Insert" };

        public void Apply(ApplicationModel application)
        {
            foreach (var controller in application.Controllers)
            {
                if (!typeof(IApplicationService).IsAssignableFrom(controller.ControllerType)) continue;
                controller.ControllerName = Kebab(RemovePostfix(controller.ControllerType.Name, ApplicationService.CommonPostfixes));
                foreach (var action in controller.Actions.ToList())
                {
                    if (action.ActionMethod.GetCustomAttribute<RemoteServiceAttribute>(true) is { IsEnabled: false })
                    {
                        controller.Actions.Remove(action);
                        continue;
                    }
                    ConfigureAction(controller, action);
                }
            }
        }

        private static void ConfigureAction(ControllerModel controller, ActionModel action)
        {
            var method = action.ActionMethod;
            var name = RemovePostfix(method.Name, "Async");
            var verbAttribute = method.GetCustomAttributes().OfType<Microsoft.AspNetCore.Mvc.Routing.HttpMethodAttribute>().FirstOrDefault();
            string verb = verbAttribute?.HttpMethods.First();
            var prefix = VerbPrefixes.FirstOrDefault(p => name.StartsWith(p));
            verb ??= prefix switch
            {
                "GetList" or "GetAll" or "Get" => "GET",
                "Put" or "Update" => "PUT",
                "Delete" or "Remove" => "DELETE",
                "Post" or "Create" or "Add" or "Insert" => "POST",
                _ => "POST"
            };
            if (prefix != null) name = name.Substring(prefix.Length);

            var hasId = method.GetParameters().Any(p => p.Name == "id" && IsSimple(p.ParameterType));
            var template = "api/app/" + controller.ControllerName + (hasId ? "/{id}" : "") + (name.Length > 0 ? "/" + Kebab(name) : "");
            foreach (var selector in action.Selectors)
            {
                if (selector.AttributeRouteModel == null || string.IsNullOrEmpty(selector.AttributeRouteModel.Template))
                    selector.AttributeRouteModel = new AttributeRouteModel { Template = template };
                if (!selector.ActionConstraints.OfType<Microsoft.AspNetCore.Mvc.ActionConstraints.HttpMethodActionConstraint>().Any())
                    selector.ActionConstraints.Add(new Microsoft.AspNetCore.Mvc.ActionConstraints.HttpMethodActionConstraint(new[] { verb }));
            }

            foreach (var parameter in action.Parameters)
            {
                if (parameter.BindingInfo?.BindingSource != null) continue;
                var type = parameter.ParameterType;
                BindingSource source;
                if (parameter.Name == "id" && hasId && IsSimple(type)) source = BindingSource.Path;
                else if (IsSimple(type) || verb == "GET" || verb == "DELETE") source = BindingSource.Query;
                else source = BindingSource.Body;
                parameter.BindingInfo = new BindingInfo { BindingSource = source };
                if (source == BindingSource.Query && !IsSimple(type) && !typeof(System.Collections.IEnumerable).IsAssignableFrom(type))
                    parameter.BindingInfo.BinderModelName = "";
            }
        }

        public static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(Guid)
                || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan);
        }

        private static string RemovePostfix(string s, params string[] postfixes)
        {
            foreach (var p in postfixes) if (s.EndsWith(p) && s.Length > p.Length) return s.Substring(0, s.Length - p.Length);
            return s;
        }

        public static string Kebab(string s) => Regex.Replace(s, "(?<=[a-z0-9])([A-Z])|(?<=[A-Z])([A-Z][a-z])", "-$1$2").ToLowerInvariant();
    }

    /// <summary>Each call runs in one unit of work, saved (and committed) when the action ends without an error.</summary>
    public class UnitOfWorkActionFilter : IAsyncActionFilter
    {
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var manager = context.HttpContext.RequestServices.GetRequiredService<IUnitOfWorkManager>();
            // As ABP: a call other than GET runs in a transaction, so a refusal undoes what it had saved.
            using var uow = manager.Begin(context.HttpContext.RequestServices, isTransactional: !HttpMethods.IsGet(context.HttpContext.Request.Method));
            var executed = await next();
            if (executed.Exception == null || executed.ExceptionHandled) await uow.CompleteAsync();
        }
    }

    /// <summary>Answers errors as ABP does: {"error":{"message":…}} with 403, 404, 400, 401 or 500.</summary>
    public class AbpExceptionFilter : IAsyncExceptionFilter
    {
        public Task OnExceptionAsync(ExceptionContext context)
        {
            var ex = context.Exception;
            if (ex is System.Reflection.TargetInvocationException { InnerException: not null } tie) ex = tie.InnerException;
            var status = ex switch
            {
                EntityNotFoundException => 404,
                Volo.Abp.Validation.AbpValidationException => 400,
                AbpAuthorizationException => context.HttpContext.User.Identity?.IsAuthenticated == true ? 403 : 401,
                IUserFriendlyException or IBusinessException => 403,
                _ => 500
            };
            var message = status == 500 ? "An internal error occurred during your request!" : ex.Message;
            if (status == 500) context.HttpContext.RequestServices.GetRequiredService<ILogger<AbpExceptionFilter>>().LogError(ex, "Unhandled error");
            // The error body carries only message, code and details, so an
            // AbpValidationException's ValidationErrors list is left out, unlike ABP, which
            // returns those entries as validationErrors. No _AbpErrorFormat response header is set
            // either, though ABP adds that header to its error answers.
            var error = new Dictionary<string, object> { ["message"] = message };
            if (ex is BusinessException be && be.Code != null) error["code"] = be.Code;
            if (ex is UserFriendlyException ue && ue.Details != null) error["details"] = ue.Details;
            context.Result = new ObjectResult(new { error }) { StatusCode = status };
            context.ExceptionHandled = true;
            return Task.CompletedTask;
        }
    }

    public class ModelStateValidationFilter : IActionFilter
    {
        public void OnActionExecuting(ActionExecutingContext context)
        {
            if (context.ModelState.IsValid) return;
            var errors = context.ModelState.Where(kv => kv.Value!.Errors.Count > 0)
                .Select(kv => new { message = string.Join(" ", kv.Value!.Errors.Select(e => e.ErrorMessage.Length > 0 ? e.ErrorMessage : e.Exception?.Message)), members = new[] { kv.Key } }).ToList();
            context.Result = new ObjectResult(new { error = new { message = "Your request is not valid!", validationErrors = errors } }) { StatusCode = 400 };
        }
        public void OnActionExecuted(ActionExecutedContext context) { }
    }

    [DependsOn(typeof(AbpStandInModule))]
    public class AbpAspNetCoreMvcModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            var services = context.Services;
            services.AddHttpContextAccessor();
            services.TryAddSingleton<ICurrentPrincipalAccessor>(sp => sp.GetRequiredService<HttpContextCurrentPrincipalAccessor>());
            services.AddAuthentication(BearerUserIdHandler.SchemeName)
                .AddScheme<AuthenticationSchemeOptions, BearerUserIdHandler>(BearerUserIdHandler.SchemeName, null);
            services.AddAuthorization();
            services.AddControllers(options =>
                {
                    options.Conventions.Add(new AppServiceConvention());
                    options.Filters.Add(new ModelStateValidationFilter());
                    options.Filters.Add(new UnitOfWorkActionFilter());
                    options.Filters.Add(new AbpExceptionFilter());
                })
                .ConfigureApplicationPartManager(manager =>
                {
                    manager.FeatureProviders.Add(new AppServiceControllerFeatureProvider());
                    // Controllers come only from assemblies that are already loaded when services
                    // are configured and whose names carry this prefix. Each is added once. ABP
                    // instead builds auto API controllers only from the assemblies given to its
                    // conventional controller options.
                    foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetName().Name!.StartsWith("Jalrinix")))
                        if (manager.ApplicationParts.OfType<AssemblyPart>().All(p => p.Assembly != assembly))
                            manager.ApplicationParts.Add(new AssemblyPart(assembly));
                });
            services.Replace(ServiceDescriptor.Transient<IControllerActivator, ServiceBasedControllerActivator>());
        }
    }
}
