SELECT T0."AbsEntry", T0."ItemCode", T1."ItemName", T0."DistNumber", '@TypeBatch' AS "Type", '@TypeTranslateBatch' AS "TypeName" FROM "OBTN" T0 INNER JOIN "OITM" T1 ON T1."ItemCode" = T0."ItemCode" WHERE T0."DistNumber" = '@DistNumber'
UNION ALL
SELECT T0."AbsEntry", T0."ItemCode", T1."ItemName", T0."DistNumber", '@TypeSerial' AS "Type", '@TypeTranslateSerial' AS "TypeName" FROM "OSRN" T0 INNER JOIN "OITM" T1 ON T1."ItemCode" = T0."ItemCode" WHERE T0."DistNumber" = '@DistNumber'
ORDER BY 2
