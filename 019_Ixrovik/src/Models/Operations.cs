using Sitecore.Configuration;
using Sitecore.Data;
using System.Linq;
using System.Text.Json;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Models {
    public enum ResponseType {
        Message,
        Commands,
        AssumedCommand,
        InvalidParse,
        ApproveWithAI,
        ApproveWithHuman,
        ChangeMode
    }
    
    /// <summary>
    /// Base type for a command sent to the client by the AI.
    /// </summary>
    public abstract class OperationBase {
        public abstract OperationDeltaFlag ExecutionDelta { get; }
    }
    /// <summary>
    /// Base type for tool calls to the AI model.
    /// Each method that is decorated with ToolMethodAttribute will inherit from this class and will have
    /// arguments parsed from ToolCall.Arguments to the specified set of properties on the class.
    /// </summary>
    public abstract class Operation : OperationBase {
        public override OperationDeltaFlag ExecutionDelta { get; }
        
        public string PartialJsonArguments { get; set; }
    }
}
