namespace Garvovex.Installer.Domain.Entity
{
    /// <summary>
    /// A prerequisite that blocks the update: a process to close or a service to mend. Equal entities
    /// (same type, subject and message) are the same message.
    /// </summary>
    public class ValidationMessageEntity
    {
        public ValidationMessageType Type { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as ValidationMessageEntity;
            return other != null && other.Type == Type && other.Subject == Subject && other.Message == Message;
        }

        public override int GetHashCode()
        {
            return ((int)Type * 397) ^ (Subject ?? string.Empty).GetHashCode() ^ (Message ?? string.Empty).GetHashCode();
        }
    }

    public enum ValidationMessageType
    {
        Process,
        Service
    }
}
