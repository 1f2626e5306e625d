SELECT T0."AbsEntry", NULLIF(T0."DistNumber", '') AS "DistNumber", COALESCE(T1."OnHandQty", T2."Quantity") AS "OnHandQty", T0."MnfSerial" AS "Field1", CAST(T0."ExpDate" AS varchar(30)) AS "Field2"
FROM "OSRN" T0 INNER JOIN "OSRQ" T2 ON T2."MdAbsEntry" = T0."AbsEntry" AND T2."WhsCode" = '@WhsCode' LEFT JOIN "OSBQ" T1 ON T1."SnBMDAbs" = T0."AbsEntry" AND T1."WhsCode" = T2."WhsCode"
WHERE T0."ItemCode" = '@ItemCode' AND COALESCE(T1."OnHandQty", T2."Quantity") > 0 AND ('@BinAbsEntry' IN ('', '0', '-1') OR CAST(T1."BinAbs" AS varchar(11)) = '@BinAbsEntry')
