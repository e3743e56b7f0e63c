namespace Pellenex.Api.Printing;

/// <summary>"Printing:Worker" bölümü: kalıcı basım kuyruğu çalışanının ayarları.</summary>
public sealed class PrintingWorkerOptions
{
    public const string SectionName = "Printing:Worker";

    public bool Enabled { get; set; } = true;

    /// <summary>Kuyruk turu aralığı (saniye).</summary>
    public int PollSeconds { get; set; } = 2;

    /// <summary>Ulaşılamayan yazıcının yoklama aralığı (saniye, en az 5).</summary>
    public int ProbeSeconds { get; set; } = 30;

    public int MaxAttempts { get; set; } = 5;

    /// <summary>Yazıcının düşmüş sayılıp yedeğe geçilmesi için art arda bağlantı hatası.</summary>
    public int FailoverAfterConnectFailures { get; set; } = 2;
}
