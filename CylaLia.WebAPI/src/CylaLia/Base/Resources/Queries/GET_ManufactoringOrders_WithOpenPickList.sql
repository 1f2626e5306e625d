SELECT T0."DocEntry", T0."DocNum", T0."U_ItemCode" AS "ItemCode", T1."ItemName", T0."U_Revision" AS "Revision", T0."U_PlannedQty" AS "PlannedQty",
    T0."U_Warehouse" AS "WhsCode", T0."U_Status" AS "Status", T0."U_DueDate" AS "DueDate"
FROM "@CT_PF_OMOR" T0 INNER JOIN "OITM" T1 ON T1."ItemCode" = T0."U_ItemCode"
WHERE T0."U_Status" IN ('RL', 'ST') AND EXISTS (SELECT 1 FROM "@CT_PF_POR1" P INNER JOIN "@CT_PF_OPOR" H ON H."DocEntry" = P."DocEntry"
    WHERE P."U_BaseEntry" = T0."DocEntry" AND H."U_Status" <> 'C')
ORDER BY T0."DocNum"
