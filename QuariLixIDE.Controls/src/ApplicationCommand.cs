/*
 * Holds a named command: a non-blank name, tags and an action to run, all fixed at construction
 * because the setters are private.
 */
using JaldeMex.Common.ThrowHelper;
using JaldeMex.ValraRio.Services;
using System;

namespace JaldeMex.ValraRio.Controls
{
	public class ApplicationCommand : ICommandable, IApplicationItem
	{
		public ApplicationCommand(
			string commandName,
			Tags tags,
			Action action
		)
		{
			// Only the name is checked; tags and action are stored as given, null included.
			ThrowHelper.ThrowIfArgumentNullOrWhiteSpace(commandName, nameof(commandName));
			this.CommandName = commandName;
			this.Action = action;
			this.Tags = tags;
		}

		public Action Action { get; private set; }

		public string CommandName { get; private set; }

		public Tags Tags { get; private set; }
	}
}
