using System.Globalization;
using EvraNix.Signals;
using EvraNix.SignalProcessing.Blazor.Example.Components;
using MudBlazor.Services;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseStaticWebAssets();   // the libraries' assets from the build, in any environment
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddMudServices();
var path = builder.Configuration["recording"] ?? Path.Combine(AppContext.BaseDirectory, "sample-recording.csv");
builder.Services.AddSingleton(Recording.Read(path));

var app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
app.Run();

/// <summary>
/// A recording read from CSV: a header line, then <c>timestamp_us,measurement,setpoint</c> rows; an empty
/// setpoint cell means no recorded target at that row, and with no setpoint column there is no Setpoint.
/// </summary>
public sealed record Recording(string Name, Sample<float>[] Measurement, Sample<float>[] Setpoint)
{
   public static Recording Read(string path)
   {
      var measurement = new List<Sample<float>>();
      var setpoint = new List<Sample<float>>();
      foreach (var line in File.ReadLines(path).Skip(1))
      {
         var cells = line.Split(',');
         if (cells.Length < 2) continue;
         var us = long.Parse(cells[0], CultureInfo.InvariantCulture);
         measurement.Add(new(us, float.Parse(cells[1], CultureInfo.InvariantCulture)));
         if (cells.Length > 2 && cells[2].Trim().Length > 0)
            setpoint.Add(new(us, float.Parse(cells[2], CultureInfo.InvariantCulture)));
      }
      return new(Path.GetFileName(path), measurement.ToArray(), setpoint.ToArray());
   }
}
