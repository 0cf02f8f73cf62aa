using System.Collections.Generic;

namespace Engine
{
    public interface IVariableStore
    {
        /// <summary>
        /// Collection variables persist with the suite; runtime variables come from runs and
        /// ClearRuntime drops them.
        /// </summary>
        IReadOnlyDictionary<string, string> CollectionVariables { get; }
        IReadOnlyDictionary<string, string> RuntimeVariables { get; }
        /// <summary>
        /// Looks a name up in both scopes and returns false when neither has it.
        /// </summary>
        bool TryResolve(string name, out string? value);
        void SetRuntime(string name, string value);
        void SetCollection(string name, string value);
        void RemoveRuntime(string name);
        void RemoveCollection(string name);
        void ClearRuntime();
    }
}
