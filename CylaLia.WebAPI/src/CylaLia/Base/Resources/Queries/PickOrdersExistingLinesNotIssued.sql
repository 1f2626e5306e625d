SELECT T0."U_BaseEntry" AS "MorDocEntry", T0."U_ItemCode" AS "ItemCode", T0."U_SrcWhsCode" AS "Whscode", T0."U_BaseLineNo" AS "MorDocLineNum",
    T0."U_PickedQty" AS "Quantity", T0."U_IssuedQty" AS "BaseQty"
FROM "@CT_PF_POR1" T0
WHERE T0."DocEntry" = {0} AND T0."U_PickedQty" > T0."U_IssuedQty"
