using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Misavex.Cloud {
/// <summary>
/// Process-wide settings of the cloud requests.
/// </summary>
internal static class CloudHttp {
  private static readonly CancellationTokenSource cancel = new CancellationTokenSource();
  /// <summary>
  /// Cancels every cloud request that is linked to it.
  /// </summary>
  internal static CancellationToken Cancel { get { return cancel.Token; } }
  /// <summary>
  /// How long one request may wait for its response.
  /// </summary>
  internal static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(115);
  /// <summary>
  /// Runs a mutating request. If its response is lost to a network failure or timeout, fallback
  /// sends the same request again (same client request id, so the server applies it once) and its
  /// result is used. A terminal reply reported by the request wins over a null result.
  /// </summary>
  internal static async Task<T> PollMutation<T>(Func<Task<T>> attempt, Func<T> terminal, Func<Task<T>> fallback, CancellationToken cancellation) where T : class {
    T result;
    try { result = await attempt(); }
    catch (Exception error) {
      if (cancellation.IsCancellationRequested) throw new OperationCanceledException(cancellation);
      CloudFailure failure = error as CloudFailure;
      bool lost = error is HttpRequestException || (error is OperationCanceledException) || (failure != null && failure.Transient);
      if (!lost) throw;
      result = null;
    }
    if (result == null) result = terminal();
    if (result == null) result = await fallback();
    if (result == null) {
      if (cancellation.IsCancellationRequested) throw new OperationCanceledException(cancellation);
      throw new CloudFailure(UiText.T("助手回复中断，请重新打开对话核对。"), true);
    }
    return result;
  }
}
/// <summary>
/// Linked cancellation scopes. While a scope from Linked is open, Current is its token, so the
/// requests made inside it stop when any of the linked tokens is cancelled.
/// </summary>
internal static class Cancellation {
  private static readonly AsyncLocal<Scope> current = new AsyncLocal<Scope>();
  internal static CancellationToken Current { get { Scope scope = current.Value; return scope == null ? CancellationToken.None : scope.Token; } }
  internal static Scope Linked(params CancellationToken[] tokens) {
    // An enclosing scope stays linked too.
    return new Scope(tokens.Concat(new[] { Current }).ToArray());
  }
  internal sealed class Scope : IDisposable {
    private readonly CancellationTokenSource source;
    private readonly Scope previous;
    internal Scope(CancellationToken[] tokens) {
      source = CancellationTokenSource.CreateLinkedTokenSource(tokens);
      previous = current.Value; current.Value = this;
    }
    internal CancellationToken Token { get { return source.Token; } }
    internal bool IsCancellationRequested { get { return source.IsCancellationRequested; } }
    public void Dispose() { if (current.Value == this) current.Value = previous; source.Dispose(); }
  }
}
}
