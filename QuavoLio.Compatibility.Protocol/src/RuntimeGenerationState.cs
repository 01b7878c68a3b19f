/*
 * Tracks one generation of runtime frames through a phase state machine, with every read and write
 * under a single lock. TryBegin starts a generation and resets the counters. TryApply checks each
 * frame's generation, sequence, session and text-byte budget, then asks TryTransition for the next
 * phase. Shared state changes only when every check passes.
 */
namespace QuavoLio.Compatibility.Protocol;

public sealed class RuntimeGenerationState
{
  private readonly object gate = new();
  private Guid generation;
  private int sessionId;
  private uint nextSequence;
  private int totalTextBytes;
  private bool captureStarted;
  public RuntimeGenerationPhase Phase { get; private set; }

  public bool TryBegin(Guid nextGeneration)
  {
    lock(gate)
    {
      // A new generation may start only from Idle, Closed or Cancelled, so Failure, Success and
      // Closing block it.
      if(nextGeneration == Guid.Empty || Phase is not RuntimeGenerationPhase.Idle and not RuntimeGenerationPhase.Closed and not RuntimeGenerationPhase.Cancelled) return false;
      generation = nextGeneration;
      sessionId = 0;
      // The first frame of a generation must carry sequence 1, and each accepted frame raises the
      // expected number by one.
      nextSequence = 1;
      totalTextBytes = 0;
      captureStarted = false;
      Phase = RuntimeGenerationPhase.PublishingCapture;
      return true;
    }
  }

  public bool TryApply(RuntimeFrame frame, int textBytes = 0)
  {
    lock(gate)
    {
      // A sessionId of 0 means no session is bound yet, so the first accepted frame binds its
      // SessionId and later frames must match it.
      if(frame.Generation != generation || frame.Sequence != nextSequence || sessionId is not 0 && frame.SessionId != sessionId || textBytes < 0) return false;
      if(Phase is RuntimeGenerationPhase.Idle or RuntimeGenerationPhase.Closed or RuntimeGenerationPhase.Cancelled) return false;
      // Only pronunciation frames may carry text bytes.
      if(textBytes > 0 && frame.Operation is not (RuntimeOperation.PronunciationRequested or RuntimeOperation.PronunciationState)) return false;
      // Subtracting from the limit, not adding to the total, keeps the check from overflowing int.
      if(textBytes > RuntimeProtocol.MaximumGenerationTextBytes - totalTextBytes) return false;
      // TryTransition runs after every other check, so its captureStarted change happens only for
      // a frame that is accepted.
      if(!TryTransition(frame.Operation, out var next)) return false;
      totalTextBytes += textBytes;
      sessionId = frame.SessionId;
      nextSequence++;
      Phase = next;
      return true;
    }
  }

  private bool TryTransition(RuntimeOperation operation, out RuntimeGenerationPhase next)
  {
    next = Phase;
    // Cancel and CloseRequested are handled before the phase switch, so they are accepted from any
    // active phase, including Failure, Success and Closing.
    if(operation == RuntimeOperation.Cancel)
    {
      next = RuntimeGenerationPhase.Cancelled;
      return true;
    }
    if(operation == RuntimeOperation.CloseRequested)
    {
      next = RuntimeGenerationPhase.Closing;
      return true;
    }
    if(operation == RuntimeOperation.CloseAcknowledged)
    {
      if(Phase != RuntimeGenerationPhase.Closing) return false;
      next = RuntimeGenerationPhase.Closed;
      return true;
    }
    switch(Phase)
    {
      case RuntimeGenerationPhase.PublishingCapture:
        // CaptureBegin is accepted once, and chunks or completion need it first.
        if(operation == RuntimeOperation.CaptureBegin && !captureStarted) { captureStarted = true; return true; }
        if(operation == RuntimeOperation.CaptureChunk && captureStarted) return true;
        if(operation == RuntimeOperation.CaptureComplete && captureStarted) { next = RuntimeGenerationPhase.AwaitingLoading; return true; }
        if(operation == RuntimeOperation.Failure) { next = RuntimeGenerationPhase.Failure; return true; }
        return false;
      case RuntimeGenerationPhase.AwaitingLoading:
        if(operation != RuntimeOperation.Loading) return false;
        next = RuntimeGenerationPhase.Loading;
        return true;
      case RuntimeGenerationPhase.Loading:
      case RuntimeGenerationPhase.Streaming:
        return TryTransitionPresentation(operation, out next);
      case RuntimeGenerationPhase.Failure:
        // A retry returns to AwaitingLoading without repeating the capture.
        if(operation == RuntimeOperation.RetryRequested) { next = RuntimeGenerationPhase.AwaitingLoading; return true; }
        return operation == RuntimeOperation.PronunciationState;
      case RuntimeGenerationPhase.Success:
        return operation is RuntimeOperation.PronunciationRequested or RuntimeOperation.PronunciationState;
      // Closing falls through to here, so only Cancel, CloseRequested and CloseAcknowledged
      // advance it.
      default:
        return false;
    }
  }

  private bool TryTransitionPresentation(RuntimeOperation operation, out RuntimeGenerationPhase next)
  {
    next = Phase;
    switch(operation)
    {
      case RuntimeOperation.Loading:
        // Repeated Loading frames are accepted only until the first FieldDelta switches the phase
        // to Streaming.
        return Phase == RuntimeGenerationPhase.Loading;
      case RuntimeOperation.Language:
      case RuntimeOperation.PronunciationState:
        return true;
      case RuntimeOperation.FieldDelta:
        next = RuntimeGenerationPhase.Streaming;
        return true;
      case RuntimeOperation.Success:
        next = RuntimeGenerationPhase.Success;
        return true;
      case RuntimeOperation.Failure:
        next = RuntimeGenerationPhase.Failure;
        return true;
      default:
        return false;
    }
  }
}
