SELECT T0."WhsCode", T0."WhsName", T0."BinActivat" FROM "OWHS" T0 WHERE T0."Inactive" = 'N' ORDER BY T0."WhsCode"
