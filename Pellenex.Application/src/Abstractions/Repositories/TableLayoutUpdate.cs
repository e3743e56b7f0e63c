namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>Egy asztal pozĂ­ciĂłjĂĄnak / mĂŠretĂŠnek a frissĂ­tĂŠsi "DTO"-ja.</summary>
public sealed record TableLayoutUpdate(Guid Id, int? PosX, int? PosY, int Width, int Height);
