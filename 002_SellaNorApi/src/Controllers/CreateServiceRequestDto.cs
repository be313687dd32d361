/*
 * Holds the data a client sends to create a service request.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using SellaNor.Core.Security;
using SellaNor.Core.Services;

namespace SellaNor.Api.Controllers;

/// <summary>
/// Only Type must be given; the table, zone, order and note may each be null.
/// </summary>
public record CreateServiceRequestDto(
    int? TableId,
    int? ZoneId,
    int? OrderId,
    int Type,
    string? Note
);
