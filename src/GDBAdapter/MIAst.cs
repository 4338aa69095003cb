using System;
using System.Linq;
using Microsoft.FSharp.Collections;

namespace GDBAdapter.MIAst
{
    /// <summary>
    /// A GDB/MI value: a C string, a tuple {k=v,...}, a list of values [v,...] or a list of
    /// results [k=v,...].
    /// </summary>
    public abstract class Value
    {
        public const int tag_Const = 0;
        public const int tag_Tuple = 1;
        public const int tag_ValueList = 2;
        public const int tag_ResultList = 3;

        public abstract int Tag { get; }

        public static Value NewConst(string item) => new Const(item);
        public static Value NewTuple(FSharpMap<string, Value> item) => new Tuple(item);
        public static Value NewValueList(FSharpList<Value> item) => new ValueList(item);
        public static Value NewResultList(FSharpList<System.Tuple<string, Value>> item) => new ResultList(item);

        public string String => ((Const)this).item;

        public FSharpMap<string, Value> Map => ((Tuple)this).item;

        /// <summary>
        /// The values of a list; a list of results gives its values without their keys.
        /// </summary>
        public FSharpList<Value> List => this is ResultList r ? ListModule.OfSeq(r.item.Select(x => x.Item2)) : ((ValueList)this).item;

        /// <summary>
        /// Every value under a key that repeats; a single value gives a list of one.
        /// </summary>
        public FSharpList<Value> Multi => this is ValueList l ? l.item : FSharpList<Value>.Cons(this, FSharpList<Value>.Empty);

        /// <summary>
        /// A field of a tuple, or the value under a key of a list of results: the one value when
        /// the key is there once, all of them as a list when it repeats. A missing key throws.
        /// </summary>
        public Value this[string key]
        {
            get
            {
                if (this is Tuple t)
                    return t.item[key];
                var found = ((ResultList)this).item.Where(x => x.Item1 == key).Select(x => x.Item2).ToList();
                if (found.Count == 0)
                    throw new System.Collections.Generic.KeyNotFoundException(key);
                return found.Count == 1 ? found[0] : NewValueList(ListModule.OfSeq(found));
            }
        }

        public class Const : Value
        {
            internal readonly string item;
            internal Const(string item) { this.item = item; }
            public override int Tag => tag_Const;
            public override string ToString() => "\"" + item + "\"";
        }

        public class Tuple : Value
        {
            internal readonly FSharpMap<string, Value> item;
            internal Tuple(FSharpMap<string, Value> item) { this.item = item; }
            public override int Tag => tag_Tuple;
            public override string ToString() => "{" + string.Join(",", item.Select(x => x.Key + "=" + x.Value)) + "}";
        }

        public class ValueList : Value
        {
            internal readonly FSharpList<Value> item;
            internal ValueList(FSharpList<Value> item) { this.item = item; }
            public override int Tag => tag_ValueList;
            public override string ToString() => "[" + string.Join(",", item) + "]";
        }

        public class ResultList : Value
        {
            internal readonly FSharpList<System.Tuple<string, Value>> item;
            internal ResultList(FSharpList<System.Tuple<string, Value>> item) { this.item = item; }
            public override int Tag => tag_ResultList;
            public override string ToString() => "[" + string.Join(",", item.Select(x => x.Item1 + "=" + x.Item2)) + "]";
        }
    }

    /// <summary>
    /// The reply to a command: ^done, ^running, ^connected, ^exit or ^error.
    /// </summary>
    public abstract class ResultRecord
    {
        public const int tag_Done = 0;
        public const int tag_Running = 1;
        public const int tag_Connected = 2;
        public const int tag_Exit = 3;
        public const int tag_Error = 4;

        public abstract int Tag { get; }

        public static ResultRecord NewDone(FSharpMap<string, Value> item) => new Done(item);
        public static ResultRecord NewError(string item) => new Error(item);
        public static ResultRecord Running { get; } = new Simple(tag_Running, "Running");
        public static ResultRecord Connected { get; } = new Simple(tag_Connected, "Connected");
        public static ResultRecord Exit { get; } = new Simple(tag_Exit, "Exit");

        public class Done : ResultRecord
        {
            public readonly FSharpMap<string, Value> item;
            internal Done(FSharpMap<string, Value> item) { this.item = item; }
            public override int Tag => tag_Done;
            public override string ToString() => "Done " + Value.NewTuple(item);
        }

        public class Error : ResultRecord
        {
            public readonly string item;
            internal Error(string item) { this.item = item; }
            public override int Tag => tag_Error;
            public override string ToString() => "Error \"" + item + "\"";
        }

        internal class Simple : ResultRecord
        {
            readonly int tag;
            readonly string name;
            internal Simple(int tag, string name) { this.tag = tag; this.name = name; }
            public override int Tag => tag;
            public override string ToString() => name;
        }
    }

    /// <summary>
    /// An asynchronous record (*, +, =) or a stream record (~, @, &amp;). A record that the
    /// dispatch does not handle, and the absence of a record, are a NullObRecord with its name.
    /// </summary>
    public abstract class OutOfBandRecord
    {
        public const int tag_NullObRecord = 0;
        public const int tag_Stopped = 1;
        public const int tag_LibraryLoaded = 2;
        public const int tag_LibraryUnloaded = 3;
        public const int tag_ThreadGroupAdded = 4;
        public const int tag_ThreadGroupRemoved = 5;
        public const int tag_ConsoleStreamOutput = 6;
        public const int tag_TargetStreamOutput = 7;
        public const int tag_LogStreamOutput = 8;
        // Tags that the dispatch names and that no GDB line is read as.
        public const int tag_Error = 9;
        public const int tag_LSQUAREBRACKET = 10;
        public const int tag_PERCENT = 11;
        public const int tag_RSQUAREBRACKET = 12;

        public abstract int Tag { get; }

        public static OutOfBandRecord NewNullObRecord(string item) => new NullObRecord(item);

        /// <summary>
        /// The record of an asynchronous class whose results are kept: stopped, library-loaded,
        /// library-unloaded, thread-group-added, thread-group-removed; null for any other class.
        /// </summary>
        internal static OutOfBandRecord NewAsync(string asyncClass, FSharpMap<string, Value> item)
        {
            switch (asyncClass)
            {
                case "stopped": return new Stopped(item);
                case "library-loaded": return new LibraryLoaded(item);
                case "library-unloaded": return new LibraryUnloaded(item);
                case "thread-group-added": return new ThreadGroupAdded(item);
                case "thread-group-removed": return new ThreadGroupRemoved(item);
                default: return null;
            }
        }

        public abstract class WithText : OutOfBandRecord
        {
            public readonly string item;
            internal WithText(string item) { this.item = item; }
            public override string ToString() => GetType().Name + " \"" + item + "\"";
        }

        public class NullObRecord : WithText
        {
            internal NullObRecord(string item) : base(item) { }
            public override int Tag => tag_NullObRecord;
        }

        public abstract class WithResults : OutOfBandRecord
        {
            public readonly FSharpMap<string, Value> item;
            internal WithResults(FSharpMap<string, Value> item) { this.item = item; }
            public override string ToString() => GetType().Name + " " + Value.NewTuple(item);
        }

        public class Stopped : WithResults
        {
            internal Stopped(FSharpMap<string, Value> item) : base(item) { }
            public override int Tag => tag_Stopped;
        }

        public class LibraryLoaded : WithResults
        {
            internal LibraryLoaded(FSharpMap<string, Value> item) : base(item) { }
            public override int Tag => tag_LibraryLoaded;
        }

        public class LibraryUnloaded : WithResults
        {
            internal LibraryUnloaded(FSharpMap<string, Value> item) : base(item) { }
            public override int Tag => tag_LibraryUnloaded;
        }

        public class ThreadGroupAdded : WithResults
        {
            internal ThreadGroupAdded(FSharpMap<string, Value> item) : base(item) { }
            public override int Tag => tag_ThreadGroupAdded;
        }

        public class ThreadGroupRemoved : WithResults
        {
            internal ThreadGroupRemoved(FSharpMap<string, Value> item) : base(item) { }
            public override int Tag => tag_ThreadGroupRemoved;
        }

        public class ConsoleStreamOutput : WithText
        {
            internal ConsoleStreamOutput(string item) : base(item) { }
            public override int Tag => tag_ConsoleStreamOutput;
        }

        public class TargetStreamOutput : WithText
        {
            internal TargetStreamOutput(string item) : base(item) { }
            public override int Tag => tag_TargetStreamOutput;
        }

        public class LogStreamOutput : WithText
        {
            internal LogStreamOutput(string item) : base(item) { }
            public override int Tag => tag_LogStreamOutput;
        }
    }

    /// <summary>
    /// One line of GDB's output: a result record, an out-of-band record, or a line with no
    /// record (the prompt).
    /// </summary>
    public abstract class MIOutput
    {
        public class Result : MIOutput
        {
            public readonly ResultRecord item;
            internal Result(ResultRecord item) { this.item = item; }
        }

        public class OutOfBand : MIOutput
        {
            public readonly OutOfBandRecord item;
            internal OutOfBand(OutOfBandRecord item) { this.item = item; }
        }

        public class _NullRecord : MIOutput
        {
            internal _NullRecord() { }
        }

        public static MIOutput NewResult(ResultRecord item) => new Result(item);
        public static MIOutput NewOutOfBand(OutOfBandRecord item) => new OutOfBand(item);
        public static MIOutput NullRecord { get; } = new _NullRecord();
    }
}
