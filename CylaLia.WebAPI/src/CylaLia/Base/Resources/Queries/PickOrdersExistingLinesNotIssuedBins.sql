SELECT T0."U_BaseEntry" AS "MorDocEntry", T0."U_LineNum" AS "LineNum", T0."U_ItemCode" AS "ItemCode", T0."U_SrcWhsCode" AS "Whscode",
    T1."BinAbs" AS "BinAbsEntry", T2."BinCode", T1."OnHandQty" AS "Quantity"
FROM "@CT_PF_POR1" T0
    INNER JOIN "OIBQ" T1 ON T1."ItemCode" = T0."U_ItemCode" AND T1."WhsCode" = T0."U_SrcWhsCode" AND T1."OnHandQty" > 0
    INNER JOIN "OBIN" T2 ON T2."AbsEntry" = T1."BinAbs"
WHERE T0."DocEntry" = {0} AND T0."U_PickedQty" > T0."U_IssuedQty"
