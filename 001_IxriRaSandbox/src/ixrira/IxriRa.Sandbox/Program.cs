namespace IxriRa.Sandbox;

internal partial class Program
{
    // ── Record 型別 ───────────────────────────────────────────────────────────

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

    internal record EventBody(
        string Title,
        int Day, int Month, int Year,
        string Date, string StartTime, string? EndTime,
        string? Category, string? Location,
        string? Repeat, string? Color, string? Note,
        bool AllDay, int? ClientId,
        int[]? ClientIds, EventClientBody[]? Clients
    );
}
