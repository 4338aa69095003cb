using System;
using System.Collections.Generic;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using GDBAdapter;
using GDBAdapter.MIAst;

namespace AdapterSupport
{
    internal static class ClosureFactories
    {
        /// <summary>
        /// Selects entries whose value equals the given client, using F# generic equality rather
        /// than reference equality.
        /// </summary>
        internal class ClientValueFilter : FSharpFunc<KeyValuePair<string, object>, bool>
        {
            public object client;

            internal ClientValueFilter(object client)
            {
                this.client = client;
            }

            public override bool Invoke(KeyValuePair<string, object> kvp)
            {
                return LanguagePrimitives.HashCompare.GenericEqualityIntrinsic<object>(kvp.Value, client);
            }
        }

        internal class NamedVariableFactory : FSharpFunc<Value, VariableObject>
        {
            public DebuggedProcess @this;

            public override VariableObject Invoke(Value x)
            {
                // A record with no "name" field yields a variable object with an empty name
                // instead of throwing.
                string name = x.Map.ContainsKey("name") ? x["name"].String : "";
                return new VariableObject(@this, name);
            }
        }

        /// <summary>
        /// Builds a variable object from a bare string value, so the value must be a string, not a
        /// tuple.
        /// </summary>
        internal class VariableObjectFactory : FSharpFunc<Value, VariableObject>
        {
            public DebuggedProcess @this;

            public override VariableObject Invoke(Value name)
            {
                return new VariableObject(@this, name.String);
            }
        }

        /// <summary>
        /// Matches a module whose name equals the "id" field of a result; a result without "id"
        /// throws on lookup.
        /// </summary>
        internal sealed class ModuleIdFilter
        {
            public FSharpMap<string, Value> result;

            public ModuleIdFilter(FSharpMap<string, Value> result)
            {
                this.result = result;
            }

            internal bool Invoke(DebuggedModule obj)
            {
                return obj.Name.Equals(result["id"].String);
            }
        }

        /// <summary>
        /// Same rule as ModuleIdFilter: the module name must equal the result's "id" string
        /// exactly, case included.
        /// </summary>
        internal sealed class ModuleIdFinder
        {
            public FSharpMap<string, Value> result;

            public ModuleIdFinder(FSharpMap<string, Value> result)
            {
                this.result = result;
            }

            internal bool Invoke(DebuggedModule obj)
            {
                return obj.Name.Equals(result["id"].String);
            }
        }

        internal class ExceptionRaiser : FSharpFunc<string, Unit>
        {
            internal ExceptionRaiser()
            {
            }

            public override Unit Invoke(string message)
            {
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Builds a child variable named "*" from a tuple that must carry an "exp" field, sharing
        /// the parent's process.
        /// </summary>
        internal class ExpressionVariableFactory : FSharpFunc<Value, VariableObject>
        {
            public VariableObject @this;

            public override VariableObject Invoke(Value x)
            {
                FSharpMap<string, Value> map = x.Map;
                return new VariableObject(@this.debuggedProcess, "*", map["exp"].String, map);
            }
        }
    }
}
