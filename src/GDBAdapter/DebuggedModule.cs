/*
 * Keeps a record of one module in the debugged process: its base address, size, name, load order
 * and symbol state. All of these are set once in the constructor and are only read afterwards,
 * through the getters.
 */
namespace GDBAdapter
{
	using System;

	//--------------------------------------------------------------------
	// holds information about a module loaded in the debugged process
	//--------------------------------------------------------------------

	[Serializable()]
	public class DebuggedModule : WorkerContainerObject
	{
		internal uint _baseAddress;
		internal uint _size;
		internal string _name;
		internal uint _loadOrder;
		internal string _symbolPath;
		internal bool _symbolsLoaded;

		/// <summary>
		/// The symbol path starts empty, and symbols are marked as loaded from the start, before
		/// any search has run.
		/// </summary>
		public DebuggedModule(uint baseAddress, uint size, string name, uint loadOrder)
		{
			_baseAddress = baseAddress;
			_size = size;
			_name = name;
			_loadOrder = loadOrder;
			_symbolPath = "";
			_symbolsLoaded = true;
		}

		public uint BaseAddress
		{
			get { return _baseAddress; }
		}

		public uint Size
		{
			get { return _size; }
		}

		public string Name
		{
			get { return _name; }
		}

		public string SymbolPath
		{
			get { return _symbolPath; }
		}

		public bool SymbolsLoaded
		{
			get { return _symbolsLoaded; }
		}

		/// <summary>
		/// DebuggedProcess numbers modules from 1: the entry module gets 1, and each library loaded
		/// later gets the module list's count plus one.
		/// </summary>
		public uint GetLoadOrder()
		{
			return _loadOrder;
		}

	}	// DebuggedModule


}
