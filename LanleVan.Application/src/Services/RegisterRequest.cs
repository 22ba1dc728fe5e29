/*
 * Two immutable records carry the input for registering a company with its admin account, and the
 * resulting company and user identifiers.
 */
using LanleVan.Domain.Entities;
using LanleVan.Domain.Interfaces;

namespace LanleVan.Application.Services;

public record RegisterRequest(
    string CompanyName,
    string CompanyCode,
    string AdminFullName,
    string Email,
    string Password,
    string TimeZone);

/// <summary>
/// Both identifiers are set through the positional constructor and compare by value.
/// </summary>
public record RegisterResult(Guid CompanyId, Guid UserId);
