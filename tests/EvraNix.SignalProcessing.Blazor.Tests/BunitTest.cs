using Bunit;
using MudBlazor.Services;

// Paced sources run on wall time: tests run one at a time so their timing holds.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvraNix.SignalProcessing.Blazor.Tests;

/// <summary>A bUnit context with MudBlazor's services, disposed asynchronously as they require.</summary>
public abstract class BunitTest : BunitContext, IAsyncLifetime
{
   protected BunitTest()
   {
      Services.AddMudServices();
      // In loose mode, unplanned JS calls return defaults instead of failing the render.
      JSInterop.Mode = JSRuntimeMode.Loose;
   }

   Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;

   /// <summary>
   /// xUnit's async teardown is routed to the context's own async disposal.
   /// </summary>
   Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();
}
