/*
 * Defines a serializable notification with a title, message and URL, related reload tasks and task
 * statuses, target groups and users, and the date it was last triggered. The constructor gives
 * every string, list and array an empty non-null value and sets LastTriggeredDate to the
 * SQLMinValue constant. Equality and hashing add only the title, message, URL and last-triggered
 * date to the base class result. Changes to targets, tasks, statuses or custom properties
 * therefore leave two instances equal.
 */
using Scheduler.Domain.Attributes;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Scheduler.Domain.Model
{
	[DataContract]
	[Resource(Name = "SystemNotification", FullName = "SystemNotification")]
	public class SystemNotification : AbstractRepositoryObject
	{
		[InCondensed]
		[DataMember(Name = "id")]
		public override Guid ID { get; set; }

		[DataMember(Name = "createdDate")]
		public override DateTime CreatedDate { get; set; }

		[DataMember(Name = "modifiedDate")]
		public override DateTime ModifiedDate { get; set; }

		[DataMember(Name = "modifiedByUserName")]
		public override string ModifiedByUserName { get; set; }

		[DataMember(Name = "customProperties")]
		public List<CustomPropertyValue> CustomProperties { get; set; }

		[InCondensed]
		[DataMember(Name = "title")]
		public string Title { get; set; }

		[DataMember(Name = "message")]
		public string Message { get; set; }

		[DataMember(Name = "url")]
		public string Url { get; set; }

		[DataMember(Name = "reloadTasks")]
		public List<ReloadTask> ReloadTasks { get; set; }

		[DataMember(Name = "taskTriggerStatuses")]
		public TaskExecutionStatus[] TaskTriggerStatuses { get; set; }

		[DataMember(Name = "targetGroups")]
		public string[] TargetGroups { get; set; }

		[DataMember(Name = "targetUsers")]
		public List<User> TargetUsers { get; set; }

		[InCondensed]
		[DataMember(Name = "lastTriggeredDate")]
		public DateTime LastTriggeredDate { get; set; }

		public SystemNotification()
		{
			this.ID = new Guid();
			this.CreatedDate = DateTimeUtilities.SQLMinValue;
			this.ModifiedDate = DateTimeUtilities.SQLMinValue;
			this.ModifiedByUserName = "";
			this.CustomProperties = new List<CustomPropertyValue>();
			this.Title = "";
			this.Message = "";
			this.Url = "";
			this.ReloadTasks = new List<ReloadTask>();
			// Zero-length arrays keep TaskTriggerStatuses and TargetGroups non-null, so a new
			// instance can be enumerated without a null check.
			this.TaskTriggerStatuses = new TaskExecutionStatus[0];
			this.TargetGroups = new string[0];
			this.TargetUsers = new List<User>();
			this.LastTriggeredDate = DateTimeUtilities.SQLMinValue;
		}

		/// <summary>
		/// String fields compare ordinally: two nulls match, and null never matches an empty
		/// string.
		/// </summary>
		public override bool Equals(object obj)
		{
			var other = obj as SystemNotification;

			return other != null &&
							base.Equals(other) &&
							(Title == null ? other.Title == null : Title.Equals(other.Title)) &&
							(Message == null ? other.Message == null : Message.Equals(other.Message)) &&
							(Url == null ? other.Url == null : Url.Equals(other.Url)) &&
							LastTriggeredDate.Equals(other.LastTriggeredDate);
		}

		/// <summary>
		/// The hash covers exactly the four fields that Equals compares. Any field later added to
		/// one method must be added to the other.
		/// </summary>
		public override int GetHashCode()
		{
			unchecked
			{
				var result = base.GetHashCode();
				result = result ^ (Title != null ? Title.GetHashCode() : 0)*397;
				result = result ^ (Message != null ? Message.GetHashCode() : 0)*397;
				result = result ^ (Url != null ? Url.GetHashCode() : 0)*397;
				result = result ^ LastTriggeredDate.GetHashCode()*397;

				return result;
			}
		}
	}
}
