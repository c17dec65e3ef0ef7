namespace EmailDesk;

/// <summary>One folder of an address: its full name on the server, its own name, what kind it is, and how it is shown.</summary>
public record FolderInfo(string FullName, string Name, MailKit.FolderAttributes Attributes, string Shown);
