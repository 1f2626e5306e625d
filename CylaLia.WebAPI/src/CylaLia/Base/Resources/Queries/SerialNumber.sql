SELECT T0."AbsEntry", T0."BinCode", T0."WhsCode", T2."ItemCode", T2."DistNumber", T1."OnHandQty" FROM "OBIN" T0 INNER JOIN "OSBQ" T1 ON T1."BinAbs" = T0."AbsEntry" INNER JOIN "OSRN" T2 ON T2."AbsEntry" = T1."SnBMDAbs" WHERE T2."ItemCode" = '@ItemCode' AND T0."WhsCode" = '@WhsCode' AND ('@DistNumber' = '' OR T2."DistNumber" = '@DistNumber') AND T1."OnHandQty" > 0
UNION ALL
SELECT 0, NULL, T0."WhsCode", T2."ItemCode", T2."DistNumber", T1."Quantity" FROM "OWHS" T0 INNER JOIN "OSRQ" T1 ON T1."WhsCode" = T0."WhsCode" INNER JOIN "OSRN" T2 ON T2."AbsEntry" = T1."MdAbsEntry" WHERE T2."ItemCode" = '@ItemCode' AND T0."WhsCode" = '@WhsCode' AND ('@DistNumber' = '' OR T2."DistNumber" = '@DistNumber') AND T1."Quantity" > 0 AND T0."BinActivat" = 'N'
ORDER BY "BinCode"
