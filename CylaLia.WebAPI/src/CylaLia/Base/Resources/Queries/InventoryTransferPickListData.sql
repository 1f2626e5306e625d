SELECT T0."AbsEntry" AS "PickListAbsEntry", T1."PickEntry", T1."BaseObject" AS "BaseDocType", T1."OrderEntry" AS "BaseDocEntry", T1."OrderLine" AS "BaseDocLineNum",
    COALESCE(T2."CardCode", T4."CardCode", T6."CardCode", '') AS "CardCode", T8."ItemCode", T8."ItemName",
    COALESCE(T3."FromWhsCod", T5."WhsCode", T7."wareHouse") AS "WhsCode", COALESCE(T3."WhsCode", '') AS "ToWhsCode",
    COALESCE(T3."unitMsr", T5."unitMsr", T8."InvntryUom") AS "UoM", COALESCE(T3."NumPerMsr", T5."NumPerMsr", 1) AS "NumPerMsr",
    CASE WHEN T8."ManBtchNum" = 'Y' THEN 'B' WHEN T8."ManSerNum" = 'Y' THEN 'S' ELSE 'N' END AS "ManageType", 0.0 AS "Quantity", 0.0 AS "QuantityBaseUnits",
    T1."RelQtty" / COALESCE(T3."NumPerMsr", T5."NumPerMsr", 1) AS "OpenQuantity", T1."RelQtty" AS "OpenQuantityBaseUnits"
    ADDITIONAL_PF_COLUMNS
FROM "OPKL" T0
INNER JOIN "PKL1" T1 ON T1."AbsEntry" = T0."AbsEntry"
LEFT JOIN "OWTQ" T2 ON T1."BaseObject" = 1250000001 AND T2."DocEntry" = T1."OrderEntry"
LEFT JOIN "WTQ1" T3 ON T3."DocEntry" = T2."DocEntry" AND T3."LineNum" = T1."OrderLine"
LEFT JOIN "ORDR" T4 ON T1."BaseObject" = 17 AND T4."DocEntry" = T1."OrderEntry"
LEFT JOIN "RDR1" T5 ON T5."DocEntry" = T4."DocEntry" AND T5."LineNum" = T1."OrderLine"
LEFT JOIN "OWOR" T6 ON T1."BaseObject" = 202 AND T6."DocEntry" = T1."OrderEntry"
LEFT JOIN "WOR1" T7 ON T7."DocEntry" = T6."DocEntry" AND T7."LineNum" = T1."OrderLine"
INNER JOIN "OITM" T8 ON T8."ItemCode" = COALESCE(T3."ItemCode", T5."ItemCode", T7."ItemCode")
WHERE T0."AbsEntry" = @PickListAbsEntry AND T1."RelQtty" > 0
ORDER BY T1."PickEntry"
