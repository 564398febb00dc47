using System;
using System.Collections.Generic;
using System.Linq;

internal sealed partial class ProjectWatcher
{
	private void Synchronize(object project, Dictionary<string, string> knownCode)
	{
		if (IsArchiving || ExclusiveScope.IsInScope() || IsPauseActive())
		{
			return;
		}
		HashSet<string> seenNames = new HashSet<string>();
		foreach (dynamic component in ((dynamic)project).VBComponents)
		{
			if (IsPauseActive())
			{
				// An unfinished scan tells nothing of removed components: the known names stay.
				return;
			}
			try
			{
				dynamic name = component.Name;
				// This is recorded before the module check, so components without code are not
				// treated as removed later.
				seenNames.Add(name);
				if (!collectedNames.Contains(name))
				{
					OnComponentAdded(component);
					collectedNames.Add(name);
				}
				dynamic module = GetCodeModule(component);
				if (module == null)
				{
					continue;
				}
				dynamic code = ReadModuleCode(module);
				if (knownCode.ContainsKey(name))
				{
					if (knownCode[name] != code)
					{
						bool isQueued = false;
						lock (queueLock)
						{
							isQueued = queuedPaths.Remove((string)GetItemPath(component));
						}
						// A queued path (QueuePath, the component's file) means the tool made this
						// change itself, so it is not reported, but the stored code below is still
						// updated; the path is taken off the queue.
						if (!isQueued)
						{
							MarkModified(name);
							lastSeenAt = DateTime.Now;
							OnModuleChanged(component, module, code);
						}
						knownCode[name] = code;
					}
				}
				else
				{
					// A module seen for the first time only sets the baseline.
					knownCode[name] = code;
				}
			}
			catch (Exception)
			{
			}
		}
		if (!IsPauseActive())
		{
			foreach (string removedName in collectedNames.Except(seenNames).ToList())
			{
				if (IsPauseActive())
				{
					return;
				}
				DeleteItem(removedName);
				knownCode.Remove(removedName);
				collectedNames.Remove(removedName);
			}
			collectedNames = seenNames;
		}
	}
}
