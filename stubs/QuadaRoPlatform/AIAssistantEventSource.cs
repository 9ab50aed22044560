// Stand-in for the QuadaRo platform's semantic logging (QuadaRo.SemanticLogging.Platform): the AI Assistant's
// event source, seen by any EventListener or trace tool listening to it.
using System.Diagnostics.Tracing;

namespace QuadaRo.SemanticLogging.Platform
{
    [EventSource(Name = "QuadaRo-Platform-AIAssistant")]
    public sealed class AIAssistantEventSource : EventSource
    {
        [Event(1, Level = EventLevel.Informational, Message = "The AI Assistant exits.")]
        public void ApplicationExit()
        {
            WriteEvent(1);
        }
    }
}
