namespace Pellenex.Application.Services.Setup;

/// <summary>Sablonun bir tablodaki uygulanma/uygulanacagina dair dokumu.</summary>
public sealed record TemplateAction(string Kind, string Name, string Detail);

/// <summary>Sablon uygulama sonucu: kuru calistirmada hicbir sey yazilmaz, Actions yalnizca planlanan dokumdur.</summary>
public sealed record TemplateApplyResult(
    string Template,
    bool DryRun,
    IReadOnlyList<TemplateAction> Actions,
    string? Message);
