SELECT T0."DocEntry", T1."DocNum", T0."U_LineNum" AS "LineNum", T0."U_LineNum" AS "WMSLineNum", T0."U_ItemCode" AS "ItemCode", T2."ItemName",
    T0."U_WhsCode" AS "WhsCode", T0."U_PlannedQty" AS "PlannedQty", T0."U_PickedQty" AS "PickQty", T0."U_Classification" AS "Classification",
    (SELECT COALESCE(SUM(P."U_Quantity"), 0) FROM "@CT_PF_PRE2" P WHERE P."DocEntry" = T0."DocEntry" AND P."U_ReqItmLn" = T0."U_LineNum" AND P."U_Receipted" = 'Y') AS "ReciptedQty",
    T0."U_BaseEntry" AS "MorDocEntry", T3."DocNum" AS "MorDocNum", T0."U_BaseLineNo" AS "MorLineNum", T3."U_Revision" AS "Revision"
FROM "@CT_PF_PRE1" T0
JOIN "@CT_PF_OPRE" T1 ON T1."DocEntry" = T0."DocEntry"
LEFT JOIN OITM T2 ON T2."ItemCode" = T0."U_ItemCode"
LEFT JOIN "@CT_PF_OMOR" T3 ON T3."DocEntry" = T0."U_BaseEntry"
WHERE T0."DocEntry" = '@DocEntry'
