SELECT T0."DocEntry", T0."DocNum", T0."ItemCode", T0."ProdName", T0."PlannedQty", T0."CmpltQty", T0."Warehouse", T0."DueDate" FROM "OWOR" T0 WHERE T0."Status" = 'R' ORDER BY T0."DocNum"
