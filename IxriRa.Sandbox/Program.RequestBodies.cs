/*
 * Declares immutable positional records for task, client, sub-category, document-link, event and
 * event-client input, plus two mutable classes holding a client and its sub-categories. The
 * records compare by value, and their nullable members allow values to be absent. The classes
 * start every string as empty and every list as an empty list.
 */
namespace IxriRa.Sandbox;

internal partial class Program
{
    // ── Record types ───────────────────────────────────────────────────────────

    internal record TaskBody(
        string Title, string? Description,
        int? ClientId, bool Done, bool Urgent,
        string? Responsible, string? Deadline,
        int? SubCategoryId, int? Priority
    );

    internal record ClientBody(
        string Name, string? Phone, string? Email, string? Status
    );

    internal record SubCategoryBody(
        string Name, string? Description,
        string? CaseNumber, string? Court, string? OpposingParty,
        string? Status, string? Responsible,
        string? OpposingRepName, string? OpposingRepType,
        string? OpposingRepEmail, string? OpposingRepPhone,
        string? ClosedAt
    );

    internal record DocumentLinkBody(
        int? ClientId, int? SubCategoryId
    );

    /// <summary>
    /// An event can carry clients through ClientId, ClientIds or Clients together; nothing here
    /// says which one wins when several are set.
    /// </summary>
    internal record EventBody(
        string Title,
        int Day, int Month, int Year,
        string Date, string StartTime, string? EndTime,
        string? Category, string? Location,
        string? Repeat, string? Color, string? Note,
        bool AllDay, int? ClientId,
        int[]? ClientIds, EventClientBody[]? Clients
    );

    /// <summary>
    /// Pairs a client with an optional sub-category and appears as an element of the Clients array
    /// in EventBody.
    /// </summary>
    internal record EventClientBody(int ClientId, int? SubCategoryId);

    internal class ClientData
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Email { get; set; } = "";
        public string Status { get; set; } = "";
        /// <summary>
        /// The list has no setter, so it stays the same instance and only its contents change; its
        /// object elements can be of any type.
        /// </summary>
        public List<object> Tasks { get; } = new();
        public List<SubCategoryData> SubCategories { get; } = new();
    }

    internal class SubCategoryData
    {
        public int Id { get; set; }
        /// <summary>
        /// This back-reference and the owning client's SubCategories list are separate values, and
        /// nothing in these classes keeps them in step.
        /// </summary>
        public int ClientId { get; set; }
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string CaseNumber { get; set; } = "";
        public string Court { get; set; } = "";
        public string OpposingParty { get; set; } = "";
        public string Status { get; set; } = "";
        public string Responsible { get; set; } = "";
        public string OpposingRepName { get; set; } = "";
        public string OpposingRepType { get; set; } = "";
        public string OpposingRepEmail { get; set; } = "";
        public string OpposingRepPhone { get; set; } = "";
        public string ClosedAt { get; set; } = "";
        public List<object> Tasks { get; } = new();
    }
}
