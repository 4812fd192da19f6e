// 替身：代替取不到的加密狗登记服务器（DongleKeyStore.TryRefreshFromServer 访问的 ServerUrl）。
// 不发放任何凭据，对每个请求都回 403 拒绝。
// 启动：dotnet run --project stubs/LicenseServer -- --urls http://127.0.0.1:5080
var app = WebApplication.Create(args);
app.Run(context =>
{
    context.Response.StatusCode = StatusCodes.Status403Forbidden;
    return Task.CompletedTask;
});
app.Run();
