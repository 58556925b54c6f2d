// Hosts the controllers, serializing public fields in JSON.
var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers().AddJsonOptions(options => options.JsonSerializerOptions.IncludeFields = true);
var app = builder.Build();
app.MapControllers();
app.Run();
