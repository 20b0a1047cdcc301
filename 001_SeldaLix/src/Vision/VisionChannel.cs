using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SeldaLix.CommonWithoutDependencies;

namespace SeldaLix.Vision
{
	/// <summary>
	/// Ordered from the least to the most important.
	/// </summary>
	public enum AttentionLevel
	{
		deepDetail,
		detail,
		higherLevelDetail,
		needsAttention,
		lightPain,
		mediumPain,
	}

	/// <summary>
	/// A part whose status the log channel can show.
	/// </summary>
	public interface IVisibleModule
	{
		string Status { get; }
	}

	/// <summary>
	/// Log channel: modules ask how much attention they get, emit messages at a level, and register
	/// themselves so that their status can be shown.
	/// </summary>
	public abstract class VisionChannel
	{
		readonly Dictionary<string, IVisibleModule> _visibleModules = new Dictionary<string, IVisibleModule>();

		/// <summary>
		/// messages below this level are not emitted
		/// </summary>
		public AttentionLevel AttentionLevel { get; set; } = AttentionLevel.needsAttention;

		public virtual AttentionLevel GetAttentionTo(string moduleName)
		{
			return AttentionLevel;
		}

		public abstract void Emit(string moduleName, AttentionLevel level, string message);

		public void RegisterVisibleModule(string path, IVisibleModule module)
		{
			lock (_visibleModules) _visibleModules[path] = module;
		}
		public void UnregisterVisibleModule(string path)
		{
			lock (_visibleModules) _visibleModules.Remove(path);
		}

		public string VisibleModulesStatus
		{
			get
			{
				lock (_visibleModules)
					return string.Join(Environment.NewLine, _visibleModules.OrderBy(x => x.Key).Select(x => x.Key + ": " + x.Value.Status));
			}
		}
	}

	/// <summary>
	/// Keeps the recent messages in RAM for display and, when asked to, writes them to the console.
	/// </summary>
	public class VisionChannel1 : VisionChannel
	{
		const int MaxMessagesCount = 1000;
		readonly bool _writeToConsole;
		readonly LinkedList<string> _messages = new LinkedList<string>();

		public VisionChannel1(bool writeToConsole, Settings settings)
		{
			_writeToConsole = writeToConsole;
		}

		public override void Emit(string moduleName, AttentionLevel level, string message)
		{
			var line = $"{DateTime.Now:HH:mm:ss.fff} [{moduleName}] {level}: {message}";
			lock (_messages)
			{
				_messages.AddLast(line);
				if (_messages.Count > MaxMessagesCount) _messages.RemoveFirst();
			}
			if (_writeToConsole) Console.Error.WriteLine(line);
		}

		public string DisplayedLogMessages { get; private set; }

		public DelegateCommand RefreshDisplayedLogMessages => new DelegateCommand(() =>
		{
			lock (_messages) DisplayedLogMessages = string.Join(Environment.NewLine, _messages);
		});
	}
}
