/*
 * Extension methods that find and remove a cart's line items by product code. They walk the cart's
 * forms, then each form's shipments, then each shipment's lines, and stop at the first match.
 * Removal is built on FindLine, so each call removes at most one line, the first one found in that
 * order. A further helper collects validation issues per line item without duplicates.
 */
using EPiServer.Commerce.Order;
using EPiServer.Commerce.Order.Internal.DataAccess;
using System.Collections.Generic;
using System.Linq;
using System;
using Mediachase.Commerce.Orders;
using EPiServer.Core;

namespace Talrolor.CommerceApi.Features.Cart;

public static class CartExtensions
{
    public static ILineItem? FindLine(this IShipment shipment, string sku)
    {
        // Compares Code using ordinal, case-sensitive string equality and returns the first
        // matching line, or null when none matches.
        return shipment.LineItems.FirstOrDefault(x => x.Code == sku);
    }

    public static ILineItem? FindLine(this IOrderForm orderForm, string sku)
    {
        foreach (var shipment in orderForm.Shipments)
        {
            var foundLine = shipment.FindLine(sku);
            if (foundLine != null)
            {
                return foundLine;
            }
        }

        return null;
    }

    public static ILineItem? FindLine(this ICart cart, string sku)
    {
        foreach (var orderForm in cart.Forms)
        {
            var foundLine = orderForm.FindLine(sku);
            if (foundLine != null)
            {
                return foundLine;
            }
        }

        return null;
    }

    public static bool RemoveLine(this IShipment shipment, string sku)
    {
        var lineItem = shipment.FindLine(sku);

        if (lineItem == null)
        {
            return false;
        }

        // Passes on the collection's own Remove result, so true means a line was actually removed.
        return shipment.LineItems.Remove(lineItem);
    }

    public static bool RemoveLine(this IOrderForm orderForm, string sku)
    {
        foreach (var shipment in orderForm.Shipments)
        {
            if (shipment.RemoveLine(sku))
            {
                return true;
            }
        }

        return false;
    }

    public static bool RemoveLine(this ICart cart, string sku)
    {
        foreach (var orderForm in cart.Forms)
        {
            if (orderForm.RemoveLine(sku))
            {
                return true;
            }
        }

        return false;
    }


    public static void AddValidationIssues(
        this Dictionary<ILineItem, List<ValidationIssue>> issues,
        ILineItem lineItem,
        ValidationIssue issue)
    {
        // Creates the list for a line item on its first issue, so callers do not need to fill the
        // dictionary beforehand.
        if (!issues.TryGetValue(lineItem, out var issuesForLineItem))
        {
            issuesForLineItem = new List<ValidationIssue>();
            issues.Add(lineItem, issuesForLineItem);
        }

        // An issue already recorded for this line is skipped, so each issue appears at most once
        // per line.
        if (!issuesForLineItem.Contains(issue))
        {
            issuesForLineItem.Add(issue);
        }
    }
}
