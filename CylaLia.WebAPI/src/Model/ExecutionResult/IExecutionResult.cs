using System;
using System.Collections.Generic;

namespace CylaLia.WebAPI.Model.ExecutionResult
{
    /// The answer of an action that reports its errors with its content instead of failing the request.
    public interface IExecutionResult
    {
        bool Success { get; }
        List<string> Errors { get; }
        void AddError(Exception e);
    }

    /// An answer with the errors met while it was made (their messages, in the user's language when a translator is given).
    public class ExecutionResult : IExecutionResult
    {
        private readonly CylaLia.Tools.Translations.Translator translator;

        public ExecutionResult() { }

        public ExecutionResult(CylaLia.Tools.Translations.Translator translator) { this.translator = translator; }

        public bool Success => Errors.Count == 0;
        public List<string> Errors { get; } = new List<string>();

        public void AddError(Exception e) => Errors.Add(translator == null ? e.Message : translator.Translate(e.Message));
    }
}
