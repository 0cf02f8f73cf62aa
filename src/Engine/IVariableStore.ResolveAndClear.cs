using System.Collections.Generic;

namespace Engine
{
    public partial interface IVariableStore
    {
        // Collection variables persist with the suite; runtime variables come from runs and
        // ClearRuntime drops them. The other members stand in IVariableStore.cs.
        /// <summary>
        /// Looks a name up in both scopes and returns false when neither has it.
        /// </summary>
        bool TryResolve(string name, out string? value);
        void ClearRuntime();
    }
}
