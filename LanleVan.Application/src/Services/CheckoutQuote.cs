/*
 * Immutable record holding a company, plan, month count, USD amount and currency string.
 */
using LanleVan.Domain.Entities;

namespace LanleVan.Application.Services;

public record CheckoutQuote(Company Company, Plan Plan, int Months, decimal AmountUsd, string Currency);
