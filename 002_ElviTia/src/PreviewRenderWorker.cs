using System.Windows.Threading;

namespace ElviTia;

/// <summary>Runs expensive saved-camera render work away from the preview's own WPF thread.</summary>
public static class PreviewRenderWorker
{
	/// <summary>
	/// A single STA thread with its own dispatcher is started on first use. Being a background
	/// thread, it does not keep the process alive.
	/// </summary>
	private static readonly Lazy<Task<Dispatcher>> Worker=new(()=>
	{
		var ready=new TaskCompletionSource<Dispatcher>(TaskCreationOptions.RunContinuationsAsynchronously);
		var thread=new Thread(()=>{ready.SetResult(Dispatcher.CurrentDispatcher);Dispatcher.Run();})
		{IsBackground=true,Name="Saved camera rendering"};
		thread.SetApartmentState(ApartmentState.STA);
		thread.Start();
		return ready.Task;
	});
	/// <summary>Runs one rendering operation on the worker and waits for its result.</summary>
	public static async Task<T> Run<T>(Func<Task<T>> work)=>await(await(await Worker.Value.ConfigureAwait(false)).InvokeAsync<Task<T>>(work).Task.ConfigureAwait(false)).ConfigureAwait(false);
}
