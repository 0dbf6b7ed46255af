/*
 * Stages orders in the machine-scoped context and looks them up by age or by order number. Writes
 * here only add entities to the change tracker; nothing reaches the database until the caller
 * calls SaveChanges on the same MesContextManager.
 */
namespace MES.DAL
{
    using MES.Models.DAL;
    using System;
    using System.Linq;

    internal static class OrderDalManager
    {
        public static void Create(
            MesContextManager db,
            Order order)
        {
            // A zero Id marks the key as unset so the database generates it, discarding any Id the
            // caller gave; the creation time is always overwritten with UTC now.
            order.Id = 0;
            order.CreatedDateTime = DateTime.UtcNow;

            db.Add(order);
        }

        /// <summary>
        /// Returns the unfinished order of this machine with the lowest Id, or null if there is
        /// none; the (MachineId, Finished, Id) index matches this filter and sort.
        /// </summary>
        public static Order GetOldestUnfinished(MesContextManager db)
            => db.Orders.Where(x => !x.Finished).OrderBy(x => x.Id).FirstOrDefault();
        
        /// <summary>
        /// Returns null when nothing matches; the unique (MachineId, OrderNumber) index allows at
        /// most one match per machine.
        /// </summary>
        public static Order GetByOrderNumber(MesContextManager db, string orderNumber)
            => db.Orders.Where(x => x.OrderNumber == orderNumber).FirstOrDefault();

        /// <summary>
        /// For start 1000 and count 3 this stages O-1000, O-1001 and O-1002, each holding the bare
        /// number as its first item value; a count of zero or less stages nothing. Numbers already
        /// used on this machine fail the unique index at SaveChanges.
        /// </summary>
        public static void CreateFakeOrders(MesContextManager db, int startOrderNumber, int count)
        {
            for (int i = 0; i < count; i++)
            {
                var orderNumber = startOrderNumber + i;
                var dummyOrder = new Order
                {
                    OrderNumber = "O-" + orderNumber,
                    CreatedDateTime = DateTime.UtcNow,
                    Finished = false,
                    FinishedDateTime = null,
                    FinishedDataJson = null,
                    DataJson = @$"{{
  ""Items"": [
    {{
      ""NodeIdValue"": ""\u0022dataOrderInfo\u0022.\u0022MES\u0022.\u0022NewOrder\u0022.\u0022Order\u0022.\u0022sOrderNumber\u0022"",
      ""NodeIdNamespaceIndex"": 3,
      ""Type"": 12,
      ""Value"": ""{orderNumber}""
    }},
    {{
      ""NodeIdValue"": ""\u0022dataOrderInfo\u0022.\u0022MES\u0022.\u0022NewOrder\u0022.\u0022Order\u0022.\u0022sVariantName\u0022"",
      ""NodeIdNamespaceIndex"": 3,
      ""Type"": 12,
      ""Value"": ""Var123""
    }},
    {{
      ""NodeIdValue"": ""\u0022dataOrderInfo\u0022.\u0022MES\u0022.\u0022NewOrder\u0022.\u0022Order\u0022.\u0022sIndexName\u0022"",
      ""NodeIdNamespaceIndex"": 3,
      ""Type"": 12,
      ""Value"": ""Index123""
    }},
    {{
      ""NodeIdValue"": ""\u0022dataOrderInfo\u0022.\u0022MES\u0022.\u0022NewOrder\u0022.\u0022Order\u0022.\u0022diAmountToProduce\u0022"",
      ""NodeIdNamespaceIndex"": 3,
      ""Type"": 6,
      ""Value"": 1
    }},
    {{
      ""NodeIdValue"": ""\u0022dataOrderInfo\u0022.\u0022MES\u0022.\u0022NewOrder\u0022.\u0022Order\u0022.\u0022diAmountProducedOK\u0022"",
      ""NodeIdNamespaceIndex"": 3,
      ""Type"": 6,
      ""Value"": 2
    }},
    {{
      ""NodeIdValue"": ""\u0022dataOrderInfo\u0022.\u0022MES\u0022.\u0022NewOrder\u0022.\u0022Order\u0022.\u0022diAmountProducedNOK\u0022"",
      ""NodeIdNamespaceIndex"": 3,
      ""Type"": 6,
      ""Value"": 3
    }},
    {{
      ""NodeIdValue"": ""\u0022dataOrderInfo\u0022.\u0022MES\u0022.\u0022NewOrder\u0022.\u0022Order\u0022.\u0022iInfeedPositionBody1\u0022"",
      ""NodeIdNamespaceIndex"": 3,
      ""Type"": 4,
      ""Value"": 4
    }},
    {{
      ""NodeIdValue"": ""\u0022dataOrderInfo\u0022.\u0022MES\u0022.\u0022NewOrder\u0022.\u0022Order\u0022.\u0022iInfeedPositionBody2\u0022"",
      ""NodeIdNamespaceIndex"": 3,
      ""Type"": 4,
      ""Value"": 5
    }}
  ]
}}",
                };
                db.Add(dummyOrder);
            }
        }
    }
}
